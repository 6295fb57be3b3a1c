/*
 * Builds the launcher window's page content: a home grid of game cards, a filtered library or
 * favourites view, a single-game detail view, settings, and the account-related pages. Render is
 * the single entry point; it clears the shared sections panel and, based on the page and selected
 * fields, hands off to one page builder that appends controls to it. Every button, favourite
 * toggle or navigation change mutates those fields or settings and then calls Render again, so the
 * UI is rebuilt from state rather than patched in place. Cover art comes from local files first,
 * with an optional online preview when a game has a universe id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;

namespace DalriVan
{
    public partial class LauncherShell:Window
    {
        /// <summary>
        /// Redraws the whole content area from current state; the nav highlight is refreshed first
        /// so it stays correct whichever page builder runs.
        /// </summary>
        void Render()
        {
            // Returns early if the sections panel has not been created yet; renderId is bumped
            // only when a render actually proceeds.
            if(sections==null)return;renderId++;sections.Children.Clear();
            foreach(var kv in nav)
            {
                kv.Value.Background=kv.Key==page?ColorBrush("#093A70"):Brushes.Transparent;
                kv.Value.Foreground=kv.Key==page?Brushes.White:muted;
            }
            // Settings, game-to-earn and account pages are checked before the nav fallback below,
            // so their keys do not need to be entries in nav.
            if(page=="\u0E01\u0E32\u0E23\u0E15\u0E31\u0E49\u0E07\u0E04\u0E48\u0E32")
            {
                SettingsPage();return;
            }
            if(page==PageGte)
            {
                GameToEarnPage();return;
            }
            if(AccountPage())return;
            // Any page key left unhandled and missing from nav falls back to the same default page
            // that the "see all" link selects.
            if(!nav.ContainsKey(page))page="\u0E2B\u0E19\u0E49\u0E32\u0E41\u0E23\u0E01";
            // A selected game takes over the page; First expects the selected id to exist in
            // games.
            if(selected!=null){Detail(games.First(g=>g.id==selected));return;}
            // Filtering is a case-insensitive substring match and a null name counts as empty;
            // with an empty filter IndexOf returns 0, so every game passes.
            var items=games.Where(g=>(g.name??"").IndexOf(filter,StringComparison.OrdinalIgnoreCase)>=0);
            // On this page only Roblox entries and games with an installed version
            // (Storage.Current non-null) remain.
            if(page=="\u0E44\u0E25\u0E1A\u0E23\u0E32\u0E23\u0E35")items=items.Where(g=>g.category=="Roblox" || Storage.Current(g)!=null);
            if(page=="\u0E23\u0E32\u0E22\u0E01\u0E32\u0E23\u0E42\u0E1B\u0E23\u0E14")items=items.Where(g=>settings.favorites.Contains(g.id));
            var normal=items.Where(g=>g.category!="Roblox").ToList();
            var roblox=items.Where(g=>g.category=="Roblox").ToList();
            // Column count follows group size: 2 normal games give 3 columns and 190-pixel cards,
            // 5 games give 4 columns and 155-pixel cards.
            if(normal.Count>0)Group("\uD83C\uDFAE","\u0E40\u0E01\u0E21\u0E17\u0E31\u0E48\u0E27\u0E44\u0E1B",normal,normal.Count>=4?4:3);
            if(roblox.Count>0)Group("\u25A7","\u0E40\u0E01\u0E21 Roblox",roblox,4);
            if(normal.Count+roblox.Count==0)sections.Children.Add(Text("\u0E22\u0E31\u0E07\u0E44\u0E21\u0E48\u0E21\u0E35\u0E40\u0E01\u0E21\u0E43\u0E19\u0E2B\u0E19\u0E49\u0E32\u0E19\u0E35\u0E49",22,muted));
        }
        /// <summary>
        /// Appends one titled section: a header row, a uniform grid of cards, then a thin divider.
        /// </summary>
        void Group(string icon,string title,List<Game> items,int columns)
        {
            var h=new DockPanel{Margin=new Thickness(0,0,0,14)};
            var link=Btn("\u0E14\u0E39\u0E17\u0E31\u0E49\u0E07\u0E2B\u0E21\u0E14  \u203A",null);
            // The link is docked right and added before the title, so the title panel, added last,
            // fills the rest of the DockPanel.
            link.Foreground=muted;link.FontSize=12;DockPanel.SetDock(link,Dock.Right);h.Children.Add(link);
            // Resets to the default page and clears both the filter field and the search box, so
            // the next render shows all games unfiltered.
            link.Click+=(s,e)=>{page="\u0E2B\u0E19\u0E49\u0E32\u0E41\u0E23\u0E01";filter="";search.Text="";Render();};
            var title_panel=new StackPanel{Orientation=Orientation.Horizontal};
            title_panel.Children.Add(GameIcon(34, title=="\u0E40\u0E01\u0E21 Roblox"));
            var label=Text("  "+title,27,null);label.FontWeight=FontWeights.Bold;title_panel.Children.Add(label);
            h.Children.Add(title_panel);sections.Children.Add(h);
            // The -6 side margins cancel the 6-pixel side margins each card sets, so card edges
            // line up with the header.
            var grid=new UniformGrid{Columns=columns,Margin=new Thickness(-6,0,-6,0)};foreach(var g in items)grid.Children.Add(Card(g,columns==3?190:155));
            sections.Children.Add(grid);sections.Children.Add(new Border{Height=1,Background=ColorBrush("#18405D"),Margin=new Thickness(0,19,0,19)});
        }
        /// <summary>
        /// Loads the cover from g.cover, or assets/{id}.png when cover is null, relative to the app
        /// folder; any load failure leaves an empty image.
        /// </summary>
        Image Picture(Game g)
        {
            // OnLoad reads the file fully at EndInit so it is not held open, and Freeze makes the
            // bitmap immutable.
            var image=new Image{Stretch=Stretch.UniformToFill};try{string local=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,g.cover??("assets/"+g.id+".png"));if(File.Exists(local)){var b=new BitmapImage();b.BeginInit();b.CacheOption=BitmapCacheOption.OnLoad;b.UriSource=new Uri(local);b.EndInit();b.Freeze();image.Source=b;}}catch{}
            // When a universe id is present, LoadPreview gets the same Image so it can replace the
            // local cover.
            if(!string.IsNullOrWhiteSpace(g.universeId))LoadPreview(g,image);return image;
        }
        /// <summary>
        /// Fetches Roblox media for a universe and shows one image in the given control; any
        /// failure, including the 12-second timeout, is swallowed and the existing source stays.
        /// </summary>
        async void RefreshRobloxPicture(Game g,Image image)
        {
            try
            {
                using(var http=new HttpClient{Timeout=TimeSpan.FromSeconds(12)}){
                string json=await http.GetStringAsync("https://thumbnails.roblox.com/v1/games/multiget/media-type?universeIds="+g.universeId+"&countPerUniverse=8&isCircular=false&mediaTypes=Image&size=768x432&format=Png");
                // JavaScriptSerializer yields nested Dictionary<string,object> and object[]
                // values, hence the casts and type checks throughout.
                var serializer=new JavaScriptSerializer();var payload=serializer.DeserializeObject(json) as Dictionary<string,object>;Dictionary<string,object> first=null;
                object data;if(payload==null||!payload.TryGetValue("data",out data)||!(data is object[]))return;
                foreach(object obj in (object[])data)
                {
                    // Picks the first entry whose state is "Completed" or is missing or empty;
                    // entries in any other state are skipped.
                    var item=obj as Dictionary<string,object>;if(item==null)continue;object state;string itemState="";if(item.TryGetValue("state",out state)&&state!=null)itemState=state.ToString();if(itemState!="Completed"&&itemState!="")continue;first=item;break;
                }
                string imageUrl="";
                if(first!=null)
                {
                    object value;if(first.TryGetValue("imageUrl",out value)&&value!=null)imageUrl=value.ToString();
                    object images;
                    // Falls back to the first element of the entry's images array when it has no
                    // direct imageUrl.
                    if(string.IsNullOrWhiteSpace(imageUrl)&&first.TryGetValue("images",out images)&&images is object[]&&((object[])images).Length>0)
                    {
                        var firstImage=((object[])images)[0] as Dictionary<string,object>;
                        if(firstImage!=null&&firstImage.TryGetValue("imageUrl",out value)&&value!=null)imageUrl=value.ToString();
                    }
                }
                if(string.IsNullOrWhiteSpace(imageUrl))return;
                // The bitmap loads from the remote URL; when started on the UI thread, the
                // continuation after await sets Source there as well.
                BitmapImage bitmap=new BitmapImage();bitmap.BeginInit();bitmap.UriSource=new Uri(imageUrl);bitmap.EndInit();if(bitmap.CanFreeze)bitmap.Freeze();image.Source=bitmap;
                }
            }catch{}
        }
        /// <summary>
        /// Builds one game card: an overlay grid (cover, bottom shade, play button, badge, heart,
        /// price pill) above the name and a main action button.
        /// </summary>
        UIElement Card(Game g,double height)
        {
            var panel=new StackPanel{Margin=new Thickness(6,0,6,0)};
            var grid=new Grid{Height=height};
            var cover=new Border{CornerRadius=new CornerRadius(9),ClipToBounds=true,BorderBrush=ColorBrush("#528CBB"),BorderThickness=new Thickness(1),Background=ColorBrush("#0A2D4B"),Child=Picture(g)};
            cover.SizeChanged+=(s,e)=>cover.ClipToBounds=false;
            grid.Children.Add(cover);
            // A 90-degree gradient runs from transparent at the top to dark at the bottom,
            // darkening the lower 52 pixels behind the play button.
            var shade=new Border{VerticalAlignment=VerticalAlignment.Bottom,Height=52,Background=new LinearGradientBrush(Colors.Transparent,Color.FromArgb(175,0,10,22),90),CornerRadius=new CornerRadius(0,0,8,8),IsHitTestVisible=false};
            grid.Children.Add(shade);
            // The template's CornerRadius of 18 on a 36 by 36 button draws a circle.
            var play=Btn("\u25B6",ColorBrush("#B000203B"));play.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='White' BorderThickness='2' CornerRadius='18'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");play.Width=36;play.Height=36;play.Padding=new Thickness(0);
            play.HorizontalAlignment=HorizontalAlignment.Right;play.VerticalAlignment=VerticalAlignment.Bottom;play.Margin=new Thickness(0,0,10,10);play.BorderBrush=Brushes.White;play.BorderThickness=new Thickness(2);play.ToolTip=AppLanguage.T(g.category=="Roblox" ? "\u0E40\u0E1B\u0E34\u0E14\u0E41\u0E21\u0E1E Roblox" : "\u0E40\u0E1B\u0E34\u0E14\u0E23\u0E32\u0E22\u0E25\u0E30\u0E40\u0E2D\u0E35\u0E22\u0E14\u0E41\u0E25\u0E30\u0E40\u0E25\u0E48\u0E19\u0E40\u0E01\u0E21");grid.Children.Add(play);
            // Marking Click handled stops it bubbling further up the tree; the returned task is
            // not awaited.
            play.Click+=(s,e)=>{e.Handled=true;System.Threading.Tasks.Task ignore=Play(g);};
            // Clicking the cover opens the detail view by setting selected and re-rendering.
            cover.MouseLeftButtonUp+=(s,e)=>{selected=g.id;Render();};cover.Cursor=Cursors.Hand;
            if(!string.IsNullOrWhiteSpace(g.newBadge))
            {
                string badge=Updater.SafePath(AppDomain.CurrentDomain.BaseDirectory,g.newBadge);
                if(File.Exists(badge))
                {
                    // The ribbon is 45% of the card height, for example 69.75 pixels on a
                    // 155-pixel card, and ignores hit testing so clicks reach the cover.
                    var ribbon=new Image{Source=new BitmapImage(new Uri(badge)),Width=height*.45,Height=height*.45,
                        HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,
                        Margin=new Thickness(-2,-2,0,0),IsHitTestVisible=false,Stretch=Stretch.Uniform};
                    grid.Children.Add(ribbon);
                }
            }
            {
                // The heart sits top-left normally but moves top-right when a badge exists, since
                // the ribbon occupies the top-left corner.
                var heart=Btn(settings.favorites.Contains(g.id)?"\u2665":"\u2661",ColorBrush("#9900172B"));heart.Width=29;heart.Height=29;heart.Padding=new Thickness(0);heart.HorizontalAlignment=string.IsNullOrWhiteSpace(g.newBadge)?HorizontalAlignment.Left:HorizontalAlignment.Right;heart.VerticalAlignment=VerticalAlignment.Top;heart.Margin=new Thickness(8);heart.Click+=(s,e)=>ToggleFavorite(g);grid.Children.Add(heart);panel.Children.Add(grid);
            }
            var nameText=Text(g.name,16,null);nameText.FontWeight=FontWeights.SemiBold;nameText.HorizontalAlignment=HorizontalAlignment.Center;nameText.Margin=new Thickness(0,7,0,2);panel.Children.Add(nameText);
            // The price pill is added to the overlay grid even though the grid is already in the
            // panel, so it still appears over the cover.
            if(Locked(g)){var pill=Ui.Pill(PriceTag(g),Ui.Gold,Ui.B("#2A1C00"));pill.HorizontalAlignment=HorizontalAlignment.Left;pill.VerticalAlignment=VerticalAlignment.Bottom;pill.Margin=new Thickness(10,0,0,12);pill.IsHitTestVisible=false;grid.Children.Add(pill);}if(g.category!="Roblox")
            {
                var installed=Storage.Current(g);var locked=Locked(g);
                // Label and colour priority: a locked game shows the buy label first, then install
                // if nothing is installed, otherwise play; every main button is disabled while
                // busy.
                var main=Btn(locked?"\uD83D\uDED2  \u0E0B\u0E37\u0E49\u0E2D\u0E40\u0E01\u0E21\u0E19\u0E35\u0E49":(installed==null?"\u2193  \u0E15\u0E34\u0E14\u0E15\u0E31\u0E49\u0E07\u0E40\u0E01\u0E21":"\u25B6  \u0E40\u0E25\u0E48\u0E19\u0E40\u0E01\u0E21"),locked?Ui.Gold:(installed==null?ColorBrush("#104875"):accent));if(locked)main.Foreground=Ui.B("#2A1C00");main.IsEnabled=!busy;main.HorizontalContentAlignment=HorizontalAlignment.Center;main.FontSize=12;main.Margin=new Thickness(0,6,0,0);
                main.Click+=(s,e)=>Play(g);panel.Children.Add(main);
            }else
            {
                var locked=Locked(g);
                var main=Btn(locked?"\uD83D\uDED2  \u0E0B\u0E37\u0E49\u0E2D\u0E40\u0E01\u0E21\u0E19\u0E35\u0E49":"\u25B6  \u0E40\u0E1B\u0E34\u0E14 Roblox",locked?Ui.Gold:accent);if(locked)main.Foreground=Ui.B("#2A1C00");main.IsEnabled=!busy;main.HorizontalContentAlignment=HorizontalAlignment.Center;main.FontSize=12;main.Margin=new Thickness(0,6,0,0);
                main.Click+=(s,e)=>Play(g);panel.Children.Add(main);
            }
            return panel;
        }
        /// <summary>
        /// Remove returns false when the id is absent, and only then is it added, so one call flips
        /// membership; saving and re-rendering updates every heart glyph.
        /// </summary>
        void ToggleFavorite(Game g){if(!settings.favorites.Remove(g.id))settings.favorites.Add(g.id);Save();Render();}
        /// <summary>
        /// Shows the full page for one game; the back button clears selected so Render returns to
        /// the grid.
        /// </summary>
        void Detail(Game g)
        {
            var back=Btn("\u2039  \u0E01\u0E25\u0E31\u0E1A\u0E44\u0E1B\u0E2B\u0E19\u0E49\u0E32\u0E40\u0E01\u0E21",null);back.Foreground=muted;back.HorizontalAlignment=HorizontalAlignment.Left;back.Click+=(s,e)=>{selected=null;Render();};sections.Children.Add(back);
            var image=new Border{Height=280,CornerRadius=new CornerRadius(12),ClipToBounds=true,Margin=new Thickness(0,15,0,18),Child=Picture(g)};sections.Children.Add(image);
            var title=Text(g.name,32,null);title.FontWeight=FontWeights.Bold;sections.Children.Add(title);
            // The English description is used only when the language is "en" and descriptionEn is
            // non-empty; otherwise the default description shows.
            var description=Text(AppLanguage.Language=="en" && !string.IsNullOrEmpty(g.descriptionEn)?g.descriptionEn:g.description,15,muted);description.Margin=new Thickness(0,12,0,15);description.TextWrapping=TextWrapping.Wrap;sections.Children.Add(description);
            var installed=Storage.Current(g);
            sections.Children.Add(Text(g.category=="Roblox"?"ROBLOX EXPERIENCE":(installed==null?"\u0E22\u0E31\u0E07\u0E44\u0E21\u0E48\u0E44\u0E14\u0E49\u0E15\u0E34\u0E14\u0E15\u0E31\u0E49\u0E07":"\u0E15\u0E34\u0E14\u0E15\u0E31\u0E49\u0E07\u0E41\u0E25\u0E49\u0E27 \u2022 v"+installed.version),12,muted));
            var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,15,0,0)};sections.Children.Add(actions);
            var play=Btn(g.category=="Roblox"?"\u25B6  \u0E40\u0E1B\u0E34\u0E14 Roblox":(installed==null?"\u2193  \u0E15\u0E34\u0E14\u0E15\u0E31\u0E49\u0E07\u0E40\u0E01\u0E21":"\u25B6  \u0E40\u0E25\u0E48\u0E19\u0E40\u0E01\u0E21"),accent);play.IsEnabled=!busy;actions.Children.Add(play);play.Click+=(s,e)=>Play(g);
            // For a locked game the play button keeps its click handler but switches to gold, the
            // buy label and the price tag.
            if(Locked(g)){play.Content=AppLanguage.T("\uD83D\uDED2  \u0E0B\u0E37\u0E49\u0E2D\u0E40\u0E01\u0E21\u0E19\u0E35\u0E49 \u2022 ")+PriceTag(g);play.Background=Ui.Gold;play.Foreground=Ui.B("#2A1C00");}
            // Update checks are offered only for non-Roblox games, calling UpdateGame with true.
            if(g.category!="Roblox"){var update=Btn("\u0E15\u0E23\u0E27\u0E08\u0E2A\u0E2D\u0E1A\u0E2D\u0E31\u0E1B\u0E40\u0E14\u0E15",ColorBrush("#193B58"));update.Margin=new Thickness(10,0,0,0);update.IsEnabled=!busy;actions.Children.Add(update);update.Click+=(s,e)=>UpdateGame(g,true);}
            var shortcut=Btn(settings.favorites.Contains(g.id)?"\u2665  \u0E19\u0E33\u0E2D\u0E2D\u0E01\u0E08\u0E32\u0E01\u0E23\u0E32\u0E22\u0E01\u0E32\u0E23\u0E42\u0E1B\u0E23\u0E14":"\u2661  \u0E40\u0E1E\u0E34\u0E48\u0E21\u0E23\u0E32\u0E22\u0E01\u0E32\u0E23\u0E42\u0E1B\u0E23\u0E14",null);actions.Children.Add(shortcut);shortcut.Click+=(s,e)=>ToggleFavorite(g);
        }
        /// <summary>
        /// Builds the settings controls; changes are written to settings and saved at once.
        /// </summary>
        void SettingsPage()
        {
            sections.Children.Add(Text("Language / ภาษา",16,null));
            // Index 1 maps to "th" and index 0 to "en", matching the handler below.
            var language=new ComboBox{ItemsSource=new[]{"English","ไทย"},SelectedIndex=AppLanguage.Language=="th"?1:0,Width=250,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,8,0,20),IsEnabled=!busy};
            sections.Children.Add(language);
            // Language and theme changes call Build rather than Render, after saving.
            language.SelectionChanged+=(s,e)=>{settings.language=language.SelectedIndex==1?"th":"en";AppLanguage.Language=settings.language;Save();Build();};
            sections.Children.Add(Text("\u2699  \u0E01\u0E32\u0E23\u0E15\u0E31\u0E49\u0E07\u0E04\u0E48\u0E32",28,null));
            sections.Children.Add(new TextBlock{Text=AppLanguage.T("\u0E18\u0E35\u0E21\u0E42\u0E1B\u0E23\u0E41\u0E01\u0E23\u0E21"),Margin=new Thickness(0,25,0,10),Foreground=muted});
            // If settings.theme is not one of the four names, no theme starts selected.
            var themes=new ComboBox{ItemsSource=new[]{"Midnight","Ember","Frost","Neon"},SelectedItem=settings.theme,Width=250,HorizontalAlignment=HorizontalAlignment.Left};sections.Children.Add(themes);
            themes.SelectionChanged+=(s,e)=>{settings.theme=(string)themes.SelectedItem;Save();Build();};
            var auto=new CheckBox{Content=AppLanguage.T("\u0E2D\u0E31\u0E1B\u0E40\u0E14\u0E15\u0E40\u0E01\u0E21\u0E17\u0E35\u0E48\u0E15\u0E34\u0E14\u0E15\u0E31\u0E49\u0E07\u0E40\u0E21\u0E37\u0E48\u0E2D\u0E40\u0E1B\u0E34\u0E14 Launcher"),IsChecked=settings.autoUpdate,Foreground=Foreground,Margin=new Thickness(0,25,0,20)};sections.Children.Add(auto);auto.Click+=(s,e)=>{settings.autoUpdate=auto.IsChecked==true;Save();};
            var update=Btn("\u0E15\u0E23\u0E27\u0E08\u0E2D\u0E31\u0E1B\u0E40\u0E14\u0E15 Launcher",accent);sections.Children.Add(update);update.Click+=async(s,e)=>await UpdateLauncher();
            // The game folder is created first so explorer always opens an existing directory.
            var open=Btn("\u0E40\u0E1B\u0E34\u0E14\u0E42\u0E1F\u0E25\u0E40\u0E14\u0E2D\u0E23\u0E4C\u0E40\u0E01\u0E21",ColorBrush("#193B58"));open.HorizontalAlignment=HorizontalAlignment.Left;sections.Children.Add(open);open.Click+=(s,e)=>{Directory.CreateDirectory(Storage.Root);Process.Start("explorer.exe",Storage.Root);};
            sections.Children.Add(new TextBlock{Text=AppLanguage.T("DalriVan \u2022 Launcher 2.0.9\n\u0E20\u0E32\u0E1E\u0E1B\u0E01 Roblox \u0E08\u0E32\u0E01\u0E2B\u0E19\u0E49\u0E32\u0E40\u0E01\u0E21\u0E08\u0E23\u0E34\u0E07\n\u0E14\u0E32\u0E27\u0E19\u0E4C\u0E42\u0E2B\u0E25\u0E14\u0E40\u0E01\u0E21\u0E1C\u0E48\u0E32\u0E19 GitHub Releases"),Foreground=muted,Margin=new Thickness(0,30,0,0),TextWrapping=TextWrapping.Wrap});
        }
        /// <summary>
        /// Save failures are shown in the status bar with the exception message instead of
        /// propagating.
        /// </summary>
        void Save(){try{Storage.Save(settingsPath,settings);}catch(Exception ex){status.Text=AppLanguage.T("\u0E1A\u0E31\u0E19\u0E17\u0E36\u0E01\u0E01\u0E32\u0E23\u0E15\u0E31\u0E49\u0E07\u0E04\u0E48\u0E32\u0E44\u0E21\u0E48\u0E2A\u0E33\u0E40\u0E23\u0E47\u0E08: "+ex.Message);}}



        /// <summary>
        /// Account features need both the config flag and a signed-in account.
        /// </summary>
        bool AccountsOn{get{return AccountConfig.Current.Enabled && AccountService.Current!=null;}}
        bool Light{get{return settings.theme=="Frost";}}
        Border Box(UIElement child){return Ui.Panel(child,Light);}
        /// <summary>
        /// Text colour falls back to the window's Foreground when none is passed.
        /// </summary>
        TextBlock Line(string text,double size,Brush color=null){return Ui.Raw(text,size,color??this.Foreground);}


        /// <summary>
        /// Appends account pages to the nav lists; labels and icons are added in pairs so their
        /// indexes stay aligned.
        /// </summary>
        void AccountNav(List<string> labels,List<string> icons)
        {
            if(!AccountsOn)return;
            labels.Add(PageStore); icons.Add("\u265B");
            labels.Add(PageProfile); icons.Add("\u263A");
            if(AccountService.Current.IsAgent){labels.Add(PageAgent); icons.Add("\u21C4");}
            if(AccountService.Current.IsAdmin){labels.Add(PageAdmin); icons.Add("\u2691");}
        }
        /// <summary>
        /// Returns true only when it drew a page; profile and store draw without checking
        /// AccountsOn, while agent and admin also require the matching role.
        /// </summary>
        bool AccountPage()
        {
            if(page==PageProfile){ProfilePage();return true;}
            if(page==PageStore){StorePage();return true;}
            if(page==PageAgent && AccountsOn && AccountService.Current.IsAgent){AgentPage();return true;}
            if(page==PageAdmin && AccountsOn && AccountService.Current.IsAdmin){AdminPage();return true;}
            return false;
        }

        /// <summary>
        /// Clearing selected stops a previous detail view from taking over the new page.
        /// </summary>
        void Go(string target){page=target;selected=null;Render();}
        /// <summary>
        /// Builds the clickable account card for the sidebar; it reads AccountService.Current
        /// directly, so it needs a signed-in account.
        /// </summary>
        UIElement AccountFooter()
        {
            var a=AccountService.Current;
            var card=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(14,0,8,22),Cursor=Cursors.Hand,Background=Brushes.Transparent};
            card.Children.Add(Ui.Avatar(a.avatarUrl,a.displayName,42));
            var texts=new StackPanel{Margin=new Thickness(9,0,0,0),VerticalAlignment=VerticalAlignment.Center,MaxWidth=110};
            var name=Line(a.displayName,13);name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;texts.Children.Add(name);
            texts.Children.Add(Line("ID "+a.DravoliaIdText,11,muted));
            // Counts only entries whose expiry is after the current UTC time: two entries with one
            // expired give 1.
            int owned=a.games==null?0:a.games.Count(kv=>kv.Value>DateTime.UtcNow);
            // Status priority is admin, then offline, then owned games, then the default; gold
            // marks admins and owners, green everyone else.
            texts.Children.Add(Ui.T(a.IsAdmin?"\u25CF  \u0E41\u0E2D\u0E14\u0E21\u0E34\u0E19":(AccountService.Offline?"\u25CF  \u0E2D\u0E2D\u0E1F\u0E44\u0E25\u0E19\u0E4C":(owned>0?"\u25CF  \u0E40\u0E01\u0E21\u0E02\u0E2D\u0E07\u0E09\u0E31\u0E19 "+owned:"\u25CF  \u0E1C\u0E39\u0E49\u0E40\u0E25\u0E48\u0E19\u0E17\u0E31\u0E48\u0E27\u0E44\u0E1B")),11,a.IsAdmin || owned>0?Ui.Gold:Ui.Green));
            card.Children.Add(texts);
            card.MouseLeftButtonUp+=(s,e)=>Go(PageProfile);
            return card;
        }
        /// <summary>
        /// Returns true when the game may be played; otherwise it sets a status message that
        /// differs for signed-out users and opens the store page.
        /// </summary>
        bool Gate(Game g)
        {
            if(AccountService.CanPlay(g))return true;
            status.Text=AppLanguage.T(AccountService.Current==null?"\u0E01\u0E23\u0E38\u0E13\u0E32\u0E40\u0E02\u0E49\u0E32\u0E2A\u0E39\u0E48\u0E23\u0E30\u0E1A\u0E1A\u0E01\u0E48\u0E2D\u0E19\u0E40\u0E25\u0E48\u0E19":"\u0E22\u0E31\u0E07\u0E44\u0E21\u0E48\u0E44\u0E14\u0E49\u0E0B\u0E37\u0E49\u0E2D\u0E40\u0E01\u0E21\u0E19\u0E35\u0E49 \u2022 \u0E0B\u0E37\u0E49\u0E2D\u0E44\u0E14\u0E49\u0E17\u0E35\u0E48\u0E2B\u0E19\u0E49\u0E32\u0E23\u0E49\u0E32\u0E19\u0E04\u0E49\u0E32");Go(PageStore);return false;
        }
        string PriceTag(Game g)
        {
            // A game with no plan shows a fixed glyph instead of a price.
            Plan p;if(!AccountService.GamePlans.TryGetValue(g.id,out p))return "\uD83D\uDD12";
            // Ui.Thai chooses between the THB and USD price of the plan.
            return Ui.Thai? Ui.Money(p.priceThb,"THB"):Ui.Money(p.priceUsd,"USD");
        }
        /// <summary>
        /// When account features are disabled in config, no game is ever locked.
        /// </summary>
        bool Locked(Game g){return AccountConfig.Current.Enabled && !AccountService.CanPlay(g);}

    }
}
