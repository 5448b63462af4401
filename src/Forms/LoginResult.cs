/*
 * Three login outcomes: Exit, Success and Settings.
 */
namespace TorraLia.Forms
{
    public enum LoginResult { Exit, Success, Settings }
}
