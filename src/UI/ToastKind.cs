/*
 * Five toast kinds: Info, Success, Warning, Error and Online.
 */
using System.Windows.Forms;
using TorraLia.UI.Controls;

namespace TorraLia.UI
{
    public enum ToastKind { Info, Success, Warning, Error, Online }
}
