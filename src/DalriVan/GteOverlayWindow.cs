using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalriVan
{
    /// <summary>Detached overlay window, one per kind, with a chroma key background by default.</summary>
    public class GteOverlayWindow : Window
    {
        /// <summary>
        /// Holds at most one open window per kind. An entry is removed when its window closes.
        /// </summary>
        static readonly Dictionary<string, GteOverlayWindow> open = new Dictionary<string, GteOverlayWindow>();
        private GteOverlayWindow(string kind, string title, string background)
        {
            Title = "DRAVOLIA Overlay - " + title;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResizeWithGrip; ShowInTaskbar = true;
            FontFamily = new FontFamily("Segoe UI");
            if (kind == "win") { Width = 460; Height = 170; }
            else if (kind == "stats") { Width = 560; Height = 110; }
            else { Width = kind == "jar" ? 420 : 380; Height = kind == "jar" ? 500 : 430; }
            // An empty background means green chroma. An unparseable value also falls back to
            // Lime, which is the same #00FF00.
            try { Background = Ui.B(string.IsNullOrEmpty(background) ? "#00FF00" : background); } catch { Background = Brushes.Lime; }
            Content = new GteOverlayView(kind);
            // The window has no title bar, so a left press anywhere drags it. DragMove throws if
            // the button is no longer down, and that error is ignored.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            ContextMenu menu = new ContextMenu();
            MenuItem top = new MenuItem { Header = AppLanguage.T("อยู่บนสุดเสมอ"), IsCheckable = true }; top.Click += (s, e) => Topmost = top.IsChecked; menu.Items.Add(top);
            string[][] colours = { new[] { "พื้นหลังเขียว (Chroma)", "#00FF00" }, new[] { "พื้นหลังน้ำเงิน (Chroma)", "#0000FF" }, new[] { "พื้นหลังดำ", "#000000" }, new[] { "พื้นหลังกรมท่า", "#0B2238" } };
            foreach (string[] c in colours) { string colour = c[1]; MenuItem m = new MenuItem { Header = AppLanguage.T(c[0]) }; m.Click += (s, e) => Background = Ui.B(colour); menu.Items.Add(m); }
            menu.Items.Add(new Separator());
            MenuItem close = new MenuItem { Header = AppLanguage.T("ปิดหน้าต่างนี้") }; close.Click += (s, e) => Close(); menu.Items.Add(close);
            ContextMenu = menu;
        }
        private void StartDrag(object s, System.Windows.Input.MouseButtonEventArgs e) { try { DragMove(); } catch { } }
        private void CloseClicked(object s, RoutedEventArgs e) { Close(); }
        public static void Show(string kind, string title, string background)
        {
            // Asking again for a kind that is already open only activates the existing window. The
            // new title and background are ignored.
            GteOverlayWindow existing; if (open.TryGetValue(kind, out existing)) { existing.Activate(); return; }
            GteOverlayWindow w = new GteOverlayWindow(kind, title, background); open[kind] = w; w.Closed += (s, e) => open.Remove(kind); w.Show();
        }
        public static void CloseAll()
        {
            // The list is copied first because each Close raises Closed, which removes the window
            // from the dictionary being enumerated.
            foreach (GteOverlayWindow w in open.Values.ToList()) w.Close();
        }
    }
}
