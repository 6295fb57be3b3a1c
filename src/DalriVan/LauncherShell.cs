/*
 * Builds and runs the launcher's main window in code, with no XAML. The constructor loads the
 * settings and the game catalog, sets up a borderless window with a shared button style, and calls
 * Build. Build creates the whole visual tree: a header with the brand, search box and window
 * buttons, a sidebar of page buttons, and a scrolling content area with a status bar. It then
 * calls Render to fill that area. Build runs again whenever AccountService reports a change. State
 * such as the current page, the search text and the busy flag lives in fields, so each rebuild
 * restores it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        /// <summary>
        /// Page and sub-page keys, compared as plain strings; PageGte also becomes a sidebar entry,
        /// whose label is passed through AppLanguage.T.
        /// </summary>
        const string PageProfile = "โปรไฟล์";
        const string PageStore = "ร้านค้าเกม";
        const string PageAgent = "ตัวแทน";
        const string PageAdmin = "แอดมิน";
        const string PageGte = "Game To Earn";
        const string SubLive = "เชื่อมต่อ LIVE";
        const string SubPreset = "Preset และคำสั่ง";
        const string SubObs = "หน้าจอ OBS";
        const string SubLog = "บันทึกเหตุการณ์";

        /// <summary>
        /// Fixed once in the constructor, so every save and reload uses the same file under
        /// Storage.Root.
        /// </summary>
        readonly string settingsPath;
        Settings settings;
        List<Game> games;
        StackPanel sections;
        Grid root;
        Border main;
        Border header;
        TextBox search;
        TextBlock status;
        ProgressBar progress;
        Button cancel;
        /// <summary>
        /// Maps each page key to its sidebar button. Build clears and refills it on every rebuild,
        /// so it holds only buttons that are in the current tree.
        /// </summary>
        Dictionary<string, Button> nav = new Dictionary<string, Button>();
        /// <summary>
        /// Starts on the first sidebar page; a nav click replaces it and clears selected before
        /// calling Render.
        /// </summary>
        string page = "หน้าแรก";
        /// <summary>
        /// Mirrors the search box text. It outlives rebuilds, so Build puts it back into the new
        /// TextBox and hides the placeholder when it is non-empty.
        /// </summary>
        string filter = "";
        /// <summary>
        /// Build reads this to decide the status text and whether the progress bar and cancel
        /// button show. While it is set, Closing refuses to close the window.
        /// </summary>
        bool busy;
        /// <summary>
        /// Cancelled by the cancel button and by an attempt to close while busy.
        /// </summary>
        CancellationTokenSource cancellation;
        Brush accent;
        Brush muted;
        string selected;
        int renderId;
        string adminTab = "ภาพรวม";
        string adminOrderFilter = "review";
        string adminSearch = "";
        string storeDiscountCode;
        string storeDiscountAgent;
        int storeDiscountPct;
        long? agentTarget;
        Dictionary<string, object> agentFound;
        string adminWithdrawFilter = "requested";
        List<Dictionary<string, object>> gtePresets;
        Dictionary<string, object> gteState;
        List<GteRow> gteRows;
        int gteIdx = -1;
        bool gteDirty;
        string gteSub = SubLive;
        string gteFilter = "all";
        string gteStatus = "Disconnected";
        string gteDetail = "";
        readonly List<GteLog> gteLogs = new List<GteLog>();
        long gteSeq;
        int gteEnginePid;
        DispatcherTimer gteTimer;
        bool gtePolling;
        int gteLikes;
        int gteGifts;
        int gteDiamonds;
        int gteLikeCounter;
        readonly HashSet<string> gteFollowed = new HashSet<string>();
        StackPanel gteLogPanel;
        TextBlock gtePreview;
        TextBlock gteSideStatus;
        TextBlock gteJarCount;
        Border gtePill;
        int gteJarDrops;
        int gteRouteGeneration;
        bool gteRunnerPaired;
        DispatcherTimer gteCloudTimer;
        DispatcherTimer gteCloudPush;
        bool gteCloudBusy;
        DispatcherTimer gteBeat;
        bool gteListed;

        /// <summary>
        /// A new BrushConverter parses each hex string such as "#268EFF" into a brush, so every
        /// call returns a separate brush.
        /// </summary>
        Brush ColorBrush(string hex) {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Settings and the catalog are read before Build, because Build reads settings.theme and
        /// the filter and page fields.
        /// </summary>
        public LauncherShell() {
            settingsPath = System.IO.Path.Combine(Storage.Root, "settings.json");
            // Storage.Read is given a fresh Settings as its fallback.
            settings = Storage.Read<Settings>(settingsPath, new Settings());
            AppLanguage.Language = AppLanguage.Normalize(settings.language);
            // An empty list replaces a null favorites, so later code can read and add favorites
            // without a null check.
            if (settings.favorites == null) settings.favorites = new List<string>();
            // The catalog is read from the application folder rather than Storage.Root, with an
            // empty list as the fallback.
            games = Storage.Read<List<Game>>(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"), new List<Game>());
            Width = 1160;
            Height = 760;
            MinWidth = 920;
            MinHeight = 660;
            Title = "DalriVan";
            // With no system chrome, the header drag handler and the custom minimize, maximize and
            // close buttons stand in for the title bar.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 14;
            Foreground = Brushes.White;
            // The style is stored under typeof(Button) as its key, which makes it the implicit
            // style for every Button in the window. It gives them rounded corners and lowers
            // opacity to 0.42 when disabled and to 0.78 on hover.
            Resources.Add(typeof(Button), System.Windows.Markup.XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.42'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='0.78'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>"));
            Build();
            Loaded += (s, e) => UpdateSoftware(true);
            // The change event may arrive off the UI thread, so the rebuild is queued on the
            // Dispatcher rather than run directly.
            AccountService.Changed += () => Dispatcher.BeginInvoke(new Action(Build));
            // The unlisting is waited for up to three seconds, as the shutdown that follows the
            // close would cut it off; it runs off the UI thread, which the wait holds.
            Closed += (s, e) => { if (gteListed) System.Threading.Tasks.Task.Run(() => GteLiveStop()).Wait(TimeSpan.FromSeconds(3)); };
            // A close while an operation is running is cancelled and the running work is told to
            // stop. The user has to close again once busy clears.
            Closing += (s, e) => {
                if (busy) {
                    e.Cancel = true;
                    cancellation.Cancel();
                    status.Text = AppLanguage.T("กำลังยกเลิก กรุณารอแล้วปิดอีกครั้ง");
                }
            };
        }

        /// <summary>
        /// A null color falls back to the window's Foreground at call time. Build sets Foreground
        /// before creating any text, so the theme's text color applies.
        /// </summary>
        TextBlock Text(string value, double size, Brush color = null) {
            return new TextBlock{Text = AppLanguage.T(value), FontSize = size, Foreground = color ?? Foreground, VerticalAlignment = VerticalAlignment.Center};
        }

        /// <summary>
        /// The label goes through AppLanguage.T, and the background defaults to transparent, so
        /// only the template's hover and disabled opacity show the button.
        /// </summary>
        Button Btn(string value, Brush background = null) {
            return new Button{Content = AppLanguage.T(value), Background = background ?? Brushes.Transparent, Foreground = Foreground, BorderThickness = new Thickness(0), Padding = new Thickness(12, 8, 12, 8), Cursor = Cursors.Hand};
        }

        /// <summary>
        /// Replaces the whole content of the window on each call. Event handlers are attached to
        /// the new elements only, and the field references (search, status, progress, cancel,
        /// sections, nav) are repointed to them.
        /// </summary>
        void Build() {
            bool frost = settings.theme == "Frost";
            // Theme choice: "Ember" gives orange, "Neon" purple, and anything else blue. For
            // example, "Neon" gives accent #BF48FF, muted #88AAC9 and white text, because only
            // "Frost" switches to the light palette.
            accent = ColorBrush(settings.theme == "Ember" ? "#FF7438" : settings.theme == "Neon" ? "#BF48FF" : "#268EFF");
            muted = ColorBrush(frost ? "#57748E" : "#88AAC9");
            Foreground = frost ? ColorBrush("#102B48") : Brushes.White;
            root = new Grid{Background = ColorBrush(frost ? "#ECF5FF" : "#00101F")};
            root.RowDefinitions.Add(new RowDefinition{Height = new GridLength(72)});
            root.RowDefinitions.Add(new RowDefinition());
            Border frame = new Border{BorderBrush = ColorBrush("#27435C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(15), ClipToBounds = true, Child = root};
            Content = frame;

            header = new Border{Background = ColorBrush(frost ? "#F4F8FF" : "#00101E"), BorderBrush = ColorBrush("#183550"), BorderThickness = new Thickness(0, 0, 0, 1)};
            root.Children.Add(header);
            Grid top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(255)});
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(190)});
            header.Child = top;

            StackPanel brand = new StackPanel{Orientation = Orientation.Horizontal, Margin = new Thickness(22, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center};
            brand.Children.Add(GameIcon(38, false));
            TextBlock brandName = Text(" DRAVOLIA", 29);
            brandName.FontWeight = FontWeights.Bold;
            brand.Children.Add(brandName);
            TextBlock brandSuffix = Text("game", 29, accent);
            brandSuffix.FontWeight = FontWeights.Bold;
            brand.Children.Add(brandSuffix);
            top.Children.Add(brand);

            // MaxWidth stops the search pill growing past 420 in the stretchy middle column on
            // wide windows.
            Border searchBox = new Border{CornerRadius = new CornerRadius(20), BorderBrush = ColorBrush("#22547E"), BorderThickness = new Thickness(1), Background = ColorBrush(frost ? "#E6EFF9" : "#031A2F"), Height = 37, MaxWidth = 420, Margin = new Thickness(20, 0, 35, 0), VerticalAlignment = VerticalAlignment.Center};
            Grid searchGrid = new Grid();
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(38)});
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition());
            searchGrid.Children.Add(Text("⌕", 25, muted));
            search = new TextBox{Text = filter, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Foreground, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13, ToolTip = AppLanguage.T("ค้นหาเกม…"), Padding = new Thickness(0, 0, 10, 0)};
            Grid.SetColumn(search, 1);
            searchGrid.Children.Add(search);
            TextBlock placeholder = Text("ค้นหาเกม…", 13, muted);
            // The placeholder sits over the TextBox in the same cell, so it ignores hit testing to
            // let clicks reach the box.
            placeholder.IsHitTestVisible = false;
            Grid.SetColumn(placeholder, 1);
            placeholder.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Visible : Visibility.Collapsed;
            searchGrid.Children.Add(placeholder);
            // Each keystroke stores the text, toggles the placeholder and re-renders at once;
            // there is no debounce.
            search.TextChanged += (s, e) => {
                filter = search.Text;
                placeholder.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Visible : Visibility.Collapsed;
                Render();
            };
            searchBox.Child = searchGrid;
            Grid.SetColumn(searchBox, 1);
            top.Children.Add(searchBox);

            StackPanel windowButtons = new StackPanel{Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)};
            Button updates = Btn("♧");
            updates.ToolTip = AppLanguage.T("ตรวจอัปเดตเกมที่ติดตั้ง");
            updates.Click += (s, e) => UpdateAll();
            windowButtons.Children.Add(updates);
            Button minimize = Btn("—");
            minimize.Click += (s, e) => WindowState = WindowState.Minimized;
            windowButtons.Children.Add(minimize);
            Button maximize = Btn("□");
            maximize.Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            windowButtons.Children.Add(maximize);
            Button close = Btn("✕");
            close.Click += (s, e) => Close();
            windowButtons.Children.Add(close);
            Grid.SetColumn(windowButtons, 2);
            top.Children.Add(windowButtons);

            // Only presses on the bare header grid or border count. Presses on the search box or
            // buttons keep their own behavior. A double press reuses the maximize button's Click
            // handler, and a single press starts DragMove while the button is held.
            header.MouseLeftButtonDown += (s, e) => {
                if (e.OriginalSource == top || e.OriginalSource == header) {
                    if (e.ClickCount == 2) {
                        maximize.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        return;
                    }
                    DragMove();
                }
            };

            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(182)});
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(body, 1);
            root.Children.Add(body);
            Grid sidebar = new Grid{Background = ColorBrush(frost ? "#E5EFFB" : "#00101F")};
            body.Children.Add(sidebar);
            StackPanel menu = new StackPanel{Margin = new Thickness(10, 22, 10, 0)};
            sidebar.Children.Add(menu);

            // Cleared first because Build runs again on account changes, and stale buttons would
            // otherwise stay in the map.
            nav.Clear();
            List<string> pages = new List<string>{"หน้าแรก", "ไลบรารี", "รายการโปรด"};
            List<string> icons = new List<string>{"⌂", "▣", "♥"};
            pages.Add(PageGte);
            icons.Add("♪");
            // Both lists are passed so account-related entries can be appended in step. The loop
            // below indexes them in parallel, so they must stay the same length.
            AccountNav(pages, icons);
            pages.Add("การตั้งค่า");
            icons.Add("⚙");
            for (int index = 0; index < pages.Count; index++) {
                // Copied into a local inside the loop, so each Click handler captures its own key
                // rather than the last one.
                string key = pages[index];
                Button item = Btn(icons[index] + "   " + AppLanguage.T(key));
                item.HorizontalContentAlignment = HorizontalAlignment.Left;
                item.Padding = new Thickness(17, 13, 8, 13);
                item.Margin = new Thickness(0, 0, 0, 7);
                item.Click += (s, e) => {
                    page = key;
                    selected = null;
                    Render();
                };
                menu.Children.Add(item);
                nav[key] = item;
            }

            // With accounts on, the footer comes from AccountFooter; otherwise a fixed player
            // badge fills the sidebar bottom.
            if (AccountsOn) {
                sidebar.Children.Add(AccountFooter());
            } else {
                StackPanel player = new StackPanel{Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(17, 0, 0, 29)};
                Border avatar = new Border{Width = 42, Height = 42, CornerRadius = new CornerRadius(21), Background = ColorBrush("#214766"), BorderBrush = muted, BorderThickness = new Thickness(1), Child = Text("●", 25, ColorBrush("#B6D1EE"))};
                ((TextBlock)avatar.Child).HorizontalAlignment = HorizontalAlignment.Center;
                player.Children.Add(avatar);
                StackPanel info = new StackPanel{Margin = new Thickness(9, 0, 0, 0)};
                info.Children.Add(Text("ผู้เล่น", 12));
                info.Children.Add(Text("●  พร้อมใช้งาน", 11, ColorBrush("#48DDAC")));
                player.Children.Add(info);
                sidebar.Children.Add(player);
            }

            main = new Border{CornerRadius = new CornerRadius(15, 0, 0, 0), BorderBrush = ColorBrush("#153C5B"), BorderThickness = new Thickness(1, 1, 0, 0), Background = new LinearGradientBrush(frost ? Color.FromRgb(221, 241, 255) : Color.FromRgb(3, 34, 58), frost ? Color.FromRgb(247, 250, 255) : Color.FromRgb(0, 17, 31), 70)};
            Grid.SetColumn(main, 1);
            body.Children.Add(main);

            Grid content = new Grid{Margin = new Thickness(25, 18, 24, 14)};
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
            main.Child = content;
            // The backdrop and the scroller share row 0. The backdrop is added first so it draws
            // behind the content, and it ignores hit testing so it never blocks scrolling or
            // clicks.
            FrameworkElement backdrop = Mountain();
            backdrop.IsHitTestVisible = false;
            backdrop.VerticalAlignment = VerticalAlignment.Stretch;
            content.Children.Add(backdrop);
            ScrollViewer scroller = new ScrollViewer{VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled};
            sections = new StackPanel();
            scroller.Content = sections;
            content.Children.Add(scroller);

            StackPanel statusBar = new StackPanel{Margin = new Thickness(0, 8, 0, 0)};
            // The text depends on busy, so a rebuild during a download keeps showing progress.
            status = Text(busy ? "กำลังดำเนินการ…" : "พร้อมเล่น • เลือกเกมที่คุณชอบ", 12, muted);
            status.TextWrapping = TextWrapping.Wrap;
            statusBar.Children.Add(status);
            progress = new ProgressBar{Height = 3, IsIndeterminate = true, Foreground = accent, Visibility = busy ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 7, 0, 0)};
            statusBar.Children.Add(progress);
            cancel = Btn("ยกเลิกดาวน์โหลด");
            cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            cancel.HorizontalAlignment = HorizontalAlignment.Left;
            // This checks cancellation for null, so pressing cancel when no operation has started
            // does nothing.
            cancel.Click += (s, e) => {
                if (cancellation != null) cancellation.Cancel();
            };
            statusBar.Children.Add(cancel);
            Grid.SetRow(statusBar, 1);
            content.Children.Add(statusBar);
            // Render runs last, after sections, status and nav have been replaced, so it fills the
            // new tree.
            Render();
        }

        /// <summary>
        /// Draws on a 48x42 canvas inside a square Viewbox of the given size. The Viewbox scales
        /// uniformly, so at size 38 the icon is about 38 wide and 33 tall. When the second argument
        /// is true it draws a tilted tile; otherwise it draws a gamepad.
        /// </summary>
        FrameworkElement GameIcon(double size, bool roblox) {
            Canvas canvas = new Canvas{Width = 48, Height = 42};
            if (roblox) {
                // The second subpath cuts a hole in the tile, because the geometry's default
                // even-odd fill leaves overlapping areas empty.
                Path tile = new Path{Data = Geometry.Parse("M7,2 L43,10 35,42 -1,34 Z M18,16 L15,27 26,30 29,19 Z"), Fill = new LinearGradientBrush(Color.FromRgb(220, 248, 255), Color.FromRgb(80, 168, 238), 70), Stroke = ColorBrush("#93D9FF"), StrokeThickness = 0.7};
                canvas.Children.Add(tile);
            } else {
                canvas.Children.Add(new Path{Data = Geometry.Parse("M13,8 C8,8 5,12 4,19 L1,32 C-1,41 6,44 12,36 L17,30 31,30 36,36 C42,44 49,41 47,32 L44,19 C43,12 40,8 35,8 C31,8 29,11 24,11 C19,11 17,8 13,8 Z"), Fill = new LinearGradientBrush(Color.FromRgb(80, 215, 255), Color.FromRgb(29, 77, 245), 90), Stroke = ColorBrush("#6FD7FF"), StrokeThickness = 1});
                canvas.Children.Add(new Path{Data = Geometry.Parse("M12,16 L16,16 16,20 20,20 20,24 16,24 16,28 12,28 12,24 8,24 8,20 12,20 Z"), Fill = ColorBrush("#092451")});
                // Top-left corners of the four face-button dots, placed in a diamond around (35,
                // 24).
                Point[] buttons = {new Point(33, 17), new Point(38, 22), new Point(33, 27), new Point(28, 22)};
                foreach (Point point in buttons) {
                    Ellipse dot = new Ellipse{Width = 4, Height = 4, Fill = ColorBrush("#112C65")};
                    Canvas.SetLeft(dot, point.X);
                    Canvas.SetTop(dot, point.Y);
                    canvas.Children.Add(dot);
                }
                canvas.Children.Add(new Path{Data = Geometry.Parse("M18,15 L22,14"), Stroke = ColorBrush("#A5EDFF"), StrokeThickness = 1.5});
            }
            return new Viewbox{Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center};
        }

        /// <summary>
        /// The 240x560 canvas is stretched with Stretch.Fill to the height of the content area, and
        /// kept faint at 22% opacity on the right edge.
        /// </summary>
        FrameworkElement Mountain() {
            Viewbox box = new Viewbox{Stretch = Stretch.Fill, Opacity = 0.22, HorizontalAlignment = HorizontalAlignment.Right, Width = 240};
            Canvas canvas = new Canvas{Width = 240, Height = 560};
            canvas.Children.Add(new Path{Data = Geometry.Parse("M0,560 L55,330 83,390 110,230 132,300 158,145 176,245 202,70 218,180 240,150 240,560 Z"), Fill = ColorBrush("#0B4D73")});
            // The second, darker ridge is added later, so it draws in front of the first and reads
            // as the nearer range.
            canvas.Children.Add(new Path{Data = Geometry.Parse("M50,560 L100,410 127,465 166,280 195,370 225,220 240,270 240,560 Z"), Fill = ColorBrush("#001323")});
            box.Child = canvas;
            return box;
        }
    }
}
