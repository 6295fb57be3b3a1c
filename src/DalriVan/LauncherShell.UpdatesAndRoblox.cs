/*
 * Loads game preview images, updates the launcher and installed games, and routes a launch request
 * either to Roblox or to the local install-or-play path. UpdateLauncher and OpenRoblox share the
 * busy flag and the cancellation source: each refuses to start while busy, sets both, and resets
 * them in finally. UpdateSoftware always tries the launcher update first, and a restart ends the
 * sequence before any game is touched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;

namespace DalriVan
{
    public partial class LauncherShell : Window
    {
        /// <summary>
        /// Each row pairs an identifier with its display label; the first row uses "off" as its
        /// identifier.
        /// </summary>
        private static readonly string[][] GteVoices = new string[][]{
            new string[]{"off","ปิดเสียงอ่าน"},
            new string[]{"th-TH-PremwadeeNeural","ไทย หญิง (Premwadee)"},
            new string[]{"th-TH-NiwatNeural","ไทย ชาย (Niwat)"},
            new string[]{"en-US-JennyNeural","English (Jenny)"}
        };
        private static readonly string[] GteLocalKeys = new string[]{"token","port","synced_at"};
        /// <summary>
        /// Each row holds a key, a label and two hex colour strings.
        /// </summary>
        private static readonly string[][] GteWidgets = new string[][]{
            new string[]{"likers","❤  ยอดกด Like","#25F4EE","#002A2A"},
            new string[]{"gifters","🎁  ยอดส่งของขวัญ","#FFD700","#2A2000"},
            new string[]{"win","🏆  นับ Win","#2A2200","#FFD700"},
            new string[]{"jar","🫙  แก้วโหล","#1A0B2E","#CC88FF"},
            new string[]{"stats","📊  สรุปยอด","#193B58","#FFFFFF"}
        };

        /// <summary>
        /// Any failure in the fetch or decode is swallowed, so the image just keeps its previous
        /// source.
        /// </summary>
        async void LoadPreview(Game g, Image image)
        {
            try
            {
                byte[] bytes = await RobloxArtwork.Get(g.universeId);
                using (MemoryStream mem = new MemoryStream(bytes))
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
                    // afterwards is fine, and Freeze lets the bitmap be used across threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = mem;
                    bmp.EndInit();
                    bmp.Freeze();
                    image.Source = bmp;
                }
            }
            catch { }
        }

        async void UpdateSoftware(bool silent)
        {
            RefreshAccount();
            // A true result means the app is shutting down for a restart, so no game updates run.
            if (await UpdateLauncher()) return;
            if (!settings.autoUpdate) return;
            // Games update one at a time and only if they are not Roblox, have a current install
            // and have a manifest URL.
            foreach(Game g in games.Where(g=>g.category!="Roblox" && Storage.Current(g)!=null && !string.IsNullOrWhiteSpace(g.manifestUrl)))
                await UpdateGame(g,false);
        }

        async void UpdateAll()
        {
            // Unlike UpdateSoftware, this ignores settings.autoUpdate and the manifest URL check.
            foreach(Game g in games.Where(g=>g.category!="Roblox" && Storage.Current(g)!=null))
                await UpdateGame(g,false);
        }

        async Task Gte(Game g)
        {
            if (!Gate(g)) return;
            // A game with no current install is installed through UpdateGame rather than launched.
            if (Storage.Current(g)==null) await UpdateGame(g,false);
            else await Play(g);
        }

        async Task RobloxOrGte(Game g)
        {
            if (!Gate(g)) return;
            // Roblox games never go through local install or play.
            if (g.category=="Roblox") { OpenRoblox(g); return; }
            if (Storage.Current(g)==null) await UpdateGame(g,false);
            else await Play(g);
        }

        async void CheckLauncherUpdate()
        {
            await UpdateLauncher();
        }

        async Task<bool> UpdateLauncher()
        {
            // Returning false here means "no restart", so a concurrent call cannot shut the app
            // down.
            if(busy)return false;
            // The check and download get a five-minute timeout.
            busy=true; cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(5));
            try
            {
                bool restart=await LauncherUpdate.Check(new Progress<string>(m=>status.Text=m),cancellation.Token);
                if(restart){busy=false;System.Windows.Application.Current.Shutdown();return true;}
            }
            catch(Exception ex) { status.Text=AppLanguage.T("ตรวจอัปเดต Launcher ไม่สำเร็จ: "+ex.Message); }
            finally{busy=false;cancellation.Dispose();}
            return false;
        }

        async void OpenRoblox(Game g)
        {
            if(busy || !Gate(g))return;
            long place;
            // The placeId must parse as a positive long. For example "0" or "abc" is rejected
            // before busy is set, so no cleanup is needed.
            if(!long.TryParse(g.placeId,out place) || place<=0)
            {
                status.Text=AppLanguage.T("Roblox placeId ไม่ถูกต้อง");
                return;
            }
            busy=true;
            cancellation=new CancellationTokenSource();
            progress.Visibility=Visibility.Visible;
            cancel.Visibility=Visibility.Visible;
            Render();
            try
            {
                string gate="";
                // This inner try keeps a Game To Earn failure from stopping the launch; its
                // message is only appended to the status text.
                try
                {
                    await GteOnGameLaunch(g);
                    if(settings.gameToEarnWithRoblox && GteData.Str(gteState,"username","") != "")
                    {
                        gate=GteSignalOnly
                            ? " • Game To Earn → DRAVOLIARunner • ตั้งค่าสกิลในเกม"
                            : " • Game To Earn เชื่อม @"+GteData.Str(gteState,"username","")+" ให้อัตโนมัติ";
                    }
                }
                catch(Exception gateex)
                {
                    gate=" • Game To Earn: "+gateex.Message;
                }
                // This catches a cancel made while GteOnGameLaunch was awaited, before Roblox is
                // started.
                cancellation.Token.ThrowIfCancellationRequested();
                Process.Start("roblox://placeId="+place);
                status.Text=AppLanguage.T("เปิด "+g.name+" ใน Roblox"+gate);
            }
            catch(OperationCanceledException) { status.Text=AppLanguage.T("ยกเลิกการเปิดเกมแล้ว"); }
            catch(Exception ex) { status.Text=AppLanguage.T("เปิด "+g.name+" ไม่สำเร็จ: "+ex.Message); }
            finally
            {
                busy=false;
                cancellation.Dispose();
                // The source is cleared after disposal so it is not reused.
                cancellation=null;
                progress.Visibility=Visibility.Collapsed;
                cancel.Visibility=Visibility.Collapsed;
                Render();
            }
        }
    }
}
