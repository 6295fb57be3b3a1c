using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DalriVan
{
    /// <summary>
    /// Feeds the overlay views from the engine: every half second, while any view is shown, it reads
    /// the engine's overlay state (GET overlay/state: config, totals, likers, gifters, drops,
    /// cleared) and hands it to each view.
    /// </summary>
    public static class GteOverlayHub
    {
        static readonly List<GteOverlayView> views = new List<GteOverlayView>();
        static DispatcherTimer timer;
        static bool polling;

        public static void Add(GteOverlayView view)
        {
            if (!views.Contains(view)) views.Add(view);
            if (timer == null) { timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) }; timer.Tick += async (s, e) => await Poll(); }
            timer.Start();
        }

        public static void Remove(GteOverlayView view)
        {
            views.Remove(view);
            if (views.Count == 0 && timer != null) timer.Stop();
        }

        static async Task Poll()
        {
            if (polling || !GteEngine.Running) return;
            polling = true;
            try
            {
                var state = await GteEngine.Get("overlay/state");
                var drops = J.Arr(state, "drops");
                bool cleared = GteData.Bool(state, "cleared", false);
                foreach (var view in views.ToArray()) view.Update(state, drops, cleared);
            }
            catch { }
            finally { polling = false; }
        }
    }
}
