using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DalriVan
{
    /// <summary>
    /// The launcher's widgets, colours and formats, in code (no XAML). Texts given to T, Btn, Pill,
    /// Toast and Frame are translated through AppLanguage.T; Raw is shown as it is.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Frozen brushes cannot be changed and can be shared between threads and elements, which
        /// the static brushes below rely on.
        /// </summary>
        public static Brush B(string hex) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush; }
        public static readonly Brush Gold = B("#FFC94A"), Muted = B("#88AAC9"), Green = B("#48DDAC"), Red = B("#FF6B6B");
        static readonly Brush Surface = B("#14202B"), Line = B("#24384A"), Light = B("#1B2C3B");

        public static bool Thai { get { return AppLanguage.Language == "th"; } }
        /// <summary>
        /// Without a signed-in account, 34.5 baht per dollar is used.
        /// </summary>
        public static decimal Rate { get { return AccountService.Current == null ? 34.5M : AccountService.Current.usdThbRate; } }

        public static TextBlock Bold(TextBlock t) { t.FontWeight = FontWeights.Bold; return t; }
        /// <summary>
        /// T translates the text first. Raw shows text exactly as given, with null shown as empty.
        /// </summary>
        public static TextBlock T(string text, double size = 14, Brush color = null) { return Raw(AppLanguage.T(text), size, color); }
        public static TextBlock Raw(string text, double size, Brush color = null)
        {
            return new TextBlock { Text = text ?? "", FontSize = size, Foreground = color ?? Brushes.White, TextWrapping = TextWrapping.Wrap };
        }

        public static Button Btn(string text, Brush bg, Brush fg)
        {
            return new Button { Content = AppLanguage.T(text), Background = bg, Foreground = fg ?? Brushes.White, BorderBrush = bg, Padding = new Thickness(14, 7, 14, 7), Cursor = System.Windows.Input.Cursors.Hand };
        }
        public static Border Pill(string text, Brush bg, Brush fg)
        {
            return new Border { Background = bg, CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 3), HorizontalAlignment = HorizontalAlignment.Left, Child = Raw(AppLanguage.T(text), 12, fg) };
        }
        public static TextBox Input(string text, double width = double.NaN)
        {
            return new TextBox { Text = text ?? "", Width = width, Background = Light, Foreground = Brushes.White, BorderBrush = Line, Padding = new Thickness(8, 6, 8, 6), CaretBrush = Brushes.White };
        }
        public static PasswordBox Password() { return new PasswordBox { Background = Light, Foreground = Brushes.White, BorderBrush = Line, Padding = new Thickness(8, 6, 8, 6) }; }
        public static Border Panel(UIElement child, bool light) { return new Border { Background = light ? Light : Surface, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = child }; }

        public static string Money(decimal amount, string currency)
        {
            // Invariant culture keeps "," and "." whatever the system locale is. THB drops
            // decimals for whole amounts: 1500 gives ฿1,500 and 1500.5 gives ฿1,500.50. USD always
            // has two decimals.
            return currency == "USD" ? "$" + amount.ToString("0.00", CultureInfo.InvariantCulture) : "฿" + amount.ToString(amount == Math.Round(amount) ? "#,0" : "#,0.00", CultureInfo.InvariantCulture);
        }
        /// <summary>A THB amount as the player's currency shows it: baht in Thai, dollars at the account's rate otherwise.</summary>
        public static string Local(decimal thb) { return Thai ? Money(thb, "THB") : Money(Math.Round(thb / Rate, 2), "USD"); }
        /// <summary>
        /// Null shows as "-". Other values are converted to local time before formatting.
        /// </summary>
        public static string Date(DateTime? d) { return d == null ? "-" : d.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
        /// <summary>
        /// An unknown code is shown as it is, and null stays null.
        /// </summary>
        public static string PlanName(string code) { string name; return code != null && AccountService.PlanNames.TryGetValue(code, out name) ? name : code; }
        public static string Role(string role) { return AppLanguage.T(role == "admin" ? "ผู้ดูแล" : role == "agent" ? "ตัวแทน" : "ผู้เล่น"); }
        public static string Status(string status)
        {
            // Unknown statuses are shown untranslated, and null shows as "-".
            switch (status) { case "review": return AppLanguage.T("รอตรวจสลิป"); case "pending": return AppLanguage.T("รอชำระ"); case "paid": return AppLanguage.T("ชำระแล้ว"); case "rejected": return AppLanguage.T("ถูกปฏิเสธ"); case "cancelled": return AppLanguage.T("ยกเลิกแล้ว"); default: return status ?? "-"; }
        }
        /// <summary>
        /// Every status other than paid, rejected or cancelled shows in gold, including unknown
        /// ones.
        /// </summary>
        public static Brush StatusColor(string status) { return status == "paid" ? Green : status == "rejected" || status == "cancelled" ? Red : Gold; }
        public static string Method(string method)
        {
            switch (method) { case "promptpay": return "PromptPay"; case "paypal": return "PayPal"; case "card": return AppLanguage.T("บัตร"); case "wallet": return AppLanguage.T("กระเป๋าเงิน"); default: return method ?? "-"; }
        }

        /// <summary>
        /// Null is copied as an empty string.
        /// </summary>
        public static void Copy(string text) { Clipboard.SetText(text ?? ""); }
        public static void Toast(FrameworkElement anchor, string text)
        {
            // StaysOpen keeps clicks elsewhere from closing the popup; only the two-second timer
            // does.
            var popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, AllowsTransparency = true, StaysOpen = true,
                Child = new Border { Background = Surface, BorderBrush = Gold, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6), Child = T(text, 13) } };
            popup.IsOpen = true;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += delegate { timer.Stop(); popup.IsOpen = false; };
            timer.Start();
        }

        /// <summary>A dialog window in the launcher's colours; SetBody puts its content under the title.</summary>
        public static Window Frame(string title, double w, double h)
        {
            var window = new Window { Title = AppLanguage.T(title), Width = w, Height = h, Background = Surface, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            var layout = new DockPanel { LastChildFill = true };
            var header = Bold(T(title, 18, Gold)); header.Margin = new Thickness(18, 14, 18, 8);
            DockPanel.SetDock(header, Dock.Top);
            layout.Children.Add(header);
            window.Content = layout;
            return window;
        }
        public static void SetBody(Window w, UIElement body)
        {
            // The cast holds only for windows made by Frame. Everything after the header is
            // removed, so a second call replaces the body.
            var layout = (DockPanel)w.Content;
            while (layout.Children.Count > 1) layout.Children.RemoveAt(1);
            layout.Children.Add(body);
        }

        public static FrameworkElement Avatar(string url, string name, double size)
        {
            var circle = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Light, ClipToBounds = true,
                Child = new TextBlock { Text = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant(), FontSize = size / 2.2, Foreground = Gold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            if (!string.IsNullOrEmpty(url)) LoadAvatar(circle, url, size);
            return circle;
        }
        static async void LoadAvatar(Border circle, string url, double size)
        {
            // Decoded at twice the display size. Any failure leaves the letter placeholder in
            // place.
            try { var bytes = await AccountService.Image(url); circle.Child = null; circle.Background = new ImageBrush(Bitmap(bytes, (int)(size * 2))) { Stretch = Stretch.UniformToFill }; } catch { }
        }
        public static BitmapSource Bitmap(byte[] b, int decodeWidth)
        {
            var image = new BitmapImage();
            // OnLoad reads the whole stream during EndInit, so the frozen image no longer needs
            // the stream.
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = new MemoryStream(b);
            // 0 keeps the image's full size.
            if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
            image.EndInit(); image.Freeze();
            return image;
        }
        public static string PickImage(string title)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = AppLanguage.T(title), Filter = "Images|*.png;*.jpg;*.jpeg" };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
        /// <summary>A slip image scaled to at most 1600 px wide and re-encoded as JPEG.</summary>
        public static byte[] SlipJpeg(string path)
        {
            var source = Bitmap(File.ReadAllBytes(path), 0);
            // Uniform scale by width: a 3200×4000 image becomes 1600×2000. Images 1600 px wide or
            // narrower are kept as they are.
            BitmapSource scaled = source.PixelWidth > 1600 ? new TransformedBitmap(source, new ScaleTransform(1600.0 / source.PixelWidth, 1600.0 / source.PixelWidth)) : source;
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(scaled));
            using (var output = new MemoryStream()) { encoder.Save(output); return output.ToArray(); }
        }
        /// <summary>The QR code of the payload, drawn as dark modules on white with a quiet zone.</summary>
        public static FrameworkElement Qr(string payload, double size)
        {
            bool[,] modules = QrCode.Encode(payload);
            // The quiet zone is 4 modules on each side: a version 1 code is drawn on 29×29 units,
            // and the Image scales that to size.
            int count = modules.GetLength(0), quiet = 4;
            var drawing = new GeometryGroup();
            // Modules are indexed [row, column], so y is the row and x the column.
            for (int y = 0; y < count; y++) for (int x = 0; x < count; x++) if (modules[y, x]) drawing.Children.Add(new RectangleGeometry(new Rect(x + quiet, y + quiet, 1, 1)));
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, count + 2 * quiet, count + 2 * quiet))));
            group.Children.Add(new GeometryDrawing(Brushes.Black, null, drawing));
            return new Image { Source = new DrawingImage(group), Width = size, Height = size };
        }
    }
}
