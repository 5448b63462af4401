/*
 * Runs short UI animations on WinForms timers, keyed by a string so that only one animation per
 * key runs at a time. On each tick, Run samples the elapsed wall time and passes it through
 * EaseOut to the step callback. The Lerp overloads turn that fraction into colours or integers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorraLia.UI
{
    /// <summary>UI iş parçacığında zamanlayıcıyla çalışan küçük animasyon yardımcıları.</summary>
    public static class Anim
    {
        /// <summary>
        /// Holds the timer currently running for each key. An entry is removed when its animation
        /// ends or is replaced.
        /// </summary>
        private static readonly Dictionary<string, Timer> Running = new Dictionary<string, Timer>();

        /// <summary>
        /// Cubic ease-out: t of 0.5 gives 0.875, so the motion is fast at first and slows as it
        /// nears 1.
        /// </summary>
        public static float EaseOut(float t) { t = Math.Max(0f, Math.Min(1f, t)); return 1f - (1f - t) * (1f - t) * (1f - t); }

        public static Color Lerp(Color a, Color b, float t)
        {
            int L(int x, int y) => (int)Math.Round(x + (y - x) * t);
            // Each channel, alpha included, is interpolated and rounded. From 0 to 255 at t 0.5
            // gives 127.5, which Math.Round turns into 128.
            return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
        }

        public static int Lerp(int a, int b, float t) => (int)Math.Round(a + (b - a) * t);

        /// <summary>
        /// step'i 0'dan 1'e (yumuşatılmış) ilerleyen t ile çağırır, sonunda done'ı. Aynı anahtarla
        /// yeni bir çağrı öncekini durdurur.
        /// </summary>
        public static void Run(string key, int durationMs, Action<float> step, Action done = null)
        {
            if (Running.TryGetValue(key, out var old)) { old.Stop(); old.Dispose(); Running.Remove(key); }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var timer = new Timer { Interval = 12 };
            Running[key] = timer;
            timer.Tick += (s, e) =>
            {
                // Progress comes from the stopwatch rather than the tick count, so late ticks jump
                // ahead instead of stretching the animation. A duration of 0 or less finishes on
                // the first tick.
                float t = durationMs <= 0 ? 1f : Math.Min(1f, (float)clock.Elapsed.TotalMilliseconds / durationMs);
                // The key is released before step and done run. A new Run with the same key,
                // started from either callback, is therefore not removed.
                if (t >= 1f) { timer.Stop(); timer.Dispose(); Running.Remove(key); }
                step(EaseOut(t));
                if (t >= 1f) done?.Invoke();
            };
            timer.Start();
        }
    }
}
