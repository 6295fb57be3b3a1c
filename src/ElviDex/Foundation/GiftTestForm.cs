/*
 * A Windows Forms window lets a test card open a separate test scene for a chosen game, launch the
 * game against that scene and send test gifts from a chosen viewer, while the server reports each
 * gift's outcome. Button handlers go through Run, whose shared working flag lets only one action
 * run at a time. A 1.5-second timer drives Poll, which notices when the game exits and re-reads
 * the status of the last gift operation. OpenGame must set scene before ReadOptions or Send do
 * anything. Closing goes through CloseTestWindow, which reports the game's exit before the window
 * may close.
 */
using ElviDex.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElviDex.Foundation {
    /// <summary>独立于游戏正式会话的礼物测试窗口。</summary>
    internal sealed class GiftTestForm:Form {
        /// <summary>
        /// Raised after the first catalog call in the Shown handler succeeds, with the same list
        /// that becomes the games box's data source.
        /// </summary>
        internal event Action<List<GameRecord>> CatalogLoaded;
        private readonly ClientApi api; private readonly string deviceId; private readonly CardSession login;
        private readonly ComboBox games=new ComboBox(), gifts=new ComboBox(), viewers=new ComboBox();
        private readonly NumericUpDown quantity=new NumericUpDown{Minimum=1,Maximum=1000000,Value=1};
        private readonly Button start=new Button{Text="启动测试游戏"}, send=new Button{Text="发送测试礼物"}, retry=new Button{Text="重试 / 查询上一笔"};
        private readonly Button refresh=new Button{Text="刷新观众"};
        private readonly Label status=new Label();
        private readonly Label total=new Label();
        private readonly PictureBox icon=new PictureBox{SizeMode=PictureBoxSizeMode.Zoom};
        private readonly ListBox history=new ListBox();
        /// <summary>
        /// Drives Poll; it is started only after the Shown handler's initial load, and stopped
        /// while CloseTestWindow is reporting the exit.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=1500};
        private readonly GameProgramExitStore exits;
        private readonly CancellationTokenSource cancellation=new CancellationTokenSource();
        /// <summary>
        /// Set only after OpenGame has launched the game and seen the handoff, and cleared by Poll
        /// when the game process stops; a non-null scene locks game selection and enables sending
        /// and refresh.
        /// </summary>
        private GameSession scene;
        private GiftTestOptions options;
        /// <summary>
        /// Holds the request body of the last gift whose outcome is not yet final, so retry resends
        /// exactly the same body, including its operationId.
        /// </summary>
        private object pendingGift;
        /// <summary>
        /// Operation id that Poll queries. A final status clears pendingGift but not this, so Poll
        /// keeps re-reading that receipt until a new send or a game exit replaces it.
        /// </summary>
        private string pendingOperation;
        /// <summary>
        /// Operation id for scene creation, kept across failed attempts so a retry asks the server
        /// about the same scene instead of creating another. It is cleared after a successful open
        /// or a successful close.
        /// </summary>
        private string pendingOpen;
        /// <summary>
        /// working guards Run and closing; polling stops timer ticks from overlapping; closed is
        /// set just before the final Close; wasRunning records that the game was seen running, so
        /// Poll can detect its exit.
        /// </summary>
        private bool working;
        private bool polling;
        private bool closed;
        private bool wasRunning;
        private bool closingWindow;

        internal GiftTestForm(CardSession session, string device) {
            login=session; deviceId=device;
            // Refuses any session whose gift-test origin is not the one expected value, so no API
            // client is built for any other origin.
            if (session.giftTestOrigin!="http://127.0.0.1:36546") throw new InvalidOperationException("礼物测试服务地址未通过核对。");
            api=new ClientApi(session.giftTestOrigin,25); api.SessionToken=session.token;
            exits=new GameProgramExitStore(DalriVan.Storage.Root,api);
            Text="ObdaRex · 礼物测试"; Icon=DesktopBrand.WindowIcon; ClientSize=new Size(1000,710); MinimumSize=Size;
            StartPosition=FormStartPosition.CenterScreen;
            BackColor=DesktopTheme.Canvas; Font=new Font("Microsoft YaHei UI",10F); AutoScaleMode=AutoScaleMode.Dpi;
            var title=new Label{Text="礼物测试",Font=new Font(Font.FontFamily,23,FontStyle.Bold),ForeColor=DesktopTheme.Ink,Bounds=new Rectangle(28,24,600,48)};
            Controls.Add(title);
            Controls.Add(new Label{Text="测试卡 "+login.account.card_number+"  ·  @"+login.identity.tiktokId+"  ·  不扣正式钻石",Bounds=new Rectangle(28,82,930,30),ForeColor=DesktopTheme.Muted});
            Configure(games,28,130,570); games.DisplayMember="name"; Place(start,620,128,165,40);
            Controls.Add(new Label{Text="观众",Bounds=new Rectangle(28,201,80,24)});
            Configure(viewers,28,232,570); Place(refresh,620,228,165,40);
            Controls.Add(new Label{Text="礼物（首批 29 种）",Bounds=new Rectangle(28,291,450,24)});
            Configure(gifts,28,322,570);
            icon.SetBounds(810,230,145,145); Controls.Add(icon);
            Controls.Add(new Label{Text="数量",Bounds=new Rectangle(28,379,100,24)});
            quantity.SetBounds(28,410,150,34); Controls.Add(quantity); total.SetBounds(198,410,590,34); Controls.Add(total);
            Place(send,28,465,210,43); Place(retry,258,465,235,43);
            status.SetBounds(28,524,930,51); status.ForeColor=DesktopTheme.Muted; Controls.Add(status);
            history.SetBounds(28,584,930,96); Controls.Add(history);
            // Every button goes through Run, so a click while another action is still awaiting is
            // ignored rather than queued.
            start.Click+=async (_,__)=>await Run(OpenGame);
            refresh.Click+=async (_,__)=>await Run(ReadOptions);
            send.Click+=async (_,__)=>await Run(()=>Send(false));
            retry.Click+=async (_,__)=>await Run(()=>Send(true));
            gifts.SelectedIndexChanged+=async (_,__)=>{UpdateTotal(); await ReadGiftIcon();};
            quantity.ValueChanged+=(_,__)=>UpdateTotal();
            // Reports any earlier unconfirmed game exit and sends a heartbeat before loading the
            // catalog. The timer starts even if this fails, because Run turns the error into
            // status text.
            Shown+=async (_,__)=>{ await Run(async()=>{await exits.ReportExited(); await api.Heartbeat(deviceId); var first=await api.Call<List<GameRecord>>("catalog",null,true,CancellationToken.None); games.DataSource=first; CatalogLoaded?.Invoke(first); status.Text="请选择游戏并启动测试场。";}); timer.Start();};
            timer.Tick+=async (_,__)=>await Poll();
            // Every close is cancelled until closed is true. Cancel is set before the await,
            // because the form reads it as soon as the handler returns at the first await.
            FormClosing+=async(_,e)=>{if(!closed){e.Cancel=true;await CloseTestWindow();}};
            FormClosed+=(_,__)=>{timer.Dispose();cancellation.Dispose();api.Dispose();if(icon.Image!=null)icon.Image.Dispose();};
            Enable();
        }
        private void Configure(ComboBox box,int x,int y,int width) {box.DropDownStyle=ComboBoxStyle.DropDownList;box.SetBounds(x,y,width,34);Controls.Add(box);}
        /// <summary>
        /// Returns true only once the window is actually closing. It returns false when another
        /// close is in progress, an action or the game is running, or the exit report fails.
        /// </summary>
        internal async Task<bool> CloseTestWindow() {
            if(closed)return true;
            if(closingWindow)return false;
            if(working||ProcessInstance.Running("Game")){status.Text="请先关闭测试游戏；正在发送或安装时请等待完成。";return false;}
            // Marks the form busy and stops the timer so no button action or Poll overlaps the
            // exit report.
            closingWindow=true;working=true;Enable();timer.Stop();
            try {
                // 关闭按钮先写出退出证明，再关闭页面。
                await exits.ReportExited();
                // closed is set before Close, so the FormClosing handler lets this second close
                // through instead of cancelling it again.
                closed=true;cancellation.Cancel();Close();return true;
            } catch {
                // closed stays false here, so the finally block re-enables the controls and
                // restarts the timer.
                status.Text="游戏退出尚未确认，请恢复服务后再关闭测试窗口。";return false;
            } finally {
                closingWindow=false;working=false;if(!closed){Enable();timer.Start();}
            }
        }
        private void Place(Button button,int x,int y,int width,int height) {
            button.SetBounds(x,y,width,height); DesktopTheme.StyleButton(button,button==send||button==start); Controls.Add(button);
        }
        private void Enable() {
            // For example, after a send whose result is still unknown, pendingGift is non-null:
            // send and the gift, viewer and quantity boxes are disabled and only retry is enabled.
            start.Enabled=!working&&scene==null; send.Enabled=!working&&scene!=null&&options!=null&&pendingGift==null; retry.Enabled=!working&&pendingGift!=null; refresh.Enabled=!working&&scene!=null;
            games.Enabled=!working&&scene==null; gifts.Enabled=viewers.Enabled=quantity.Enabled=!working&&pendingGift==null&&scene!=null;
        }
        /// <summary>
        /// ApiError messages are shown unchanged; any other exception is shown with a prefix.
        /// Status is not touched once the window has closed.
        /// </summary>
        private async Task Run(Func<Task> action) {
            if(working||closed)return; working=true; Enable();
            try{await action();}catch(Exception error){if(!closed)status.Text=error is ApiError?error.Message:"未完成："+error.Message;}finally{working=false;if(!closed)Enable();}
        }
        private async Task OpenGame() {
            var game=games.SelectedItem as GameRecord;if(game==null)throw new InvalidOperationException("没有可测试的授权游戏。");
            if(ProcessInstance.Running("Game"))throw new InvalidOperationException("请先关闭已经运行的游戏。");
            await exits.ReportExited(); Exception failed=null;GameSession opening=null;
            // A null platform means the game slot is already held. The using block releases the
            // slot only after the launched process has handed off.
            using(var platform=ProcessInstance.TryEnter("Game")){
                try{
                    if(platform==null)throw new InvalidOperationException("游戏已经运行。");
                    status.Text="正在建立独立测试场…";
                    if(pendingOpen==null){
                        var scenes=await api.Call<List<GameSession>>("client/game-sessions",null);
                        // An existing non-closed scene for the same game supplies the operation
                        // id, so the server answers for that scene instead of opening a second
                        // one.
                        var existing=scenes.FirstOrDefault(s=>s.game_id==game.id&&s.state!="CLOSED");
                        // 同游戏同时间只有一个测试场；仍可继续核查/退出这个已记下的操作。
                        pendingOpen=existing==null?Guid.NewGuid().ToString():existing.id;
                    }
                    opening=await api.Call<GameSession>("client/gift-tests/scenes",new Dictionary<string,string>{{"operation",pendingOpen},{"gameId",game.id}});
                    // 用同一个本机操作号读取服务端结果；不能按钮一亮就重建测试场。
                    int attempts=0;
                    // Checks up to 20 times, 600 ms apart, so about 12 seconds of waiting plus
                    // call time. The delay observes the window's cancellation, so closing the
                    // window ends the wait with an exception.
                    while(attempts<20){opening=await api.Call<GameSession>("client/game-sessions/"+opening.id);if(opening.state=="ACTIVE")break;await Task.Delay(600,cancellation.Token);attempts++;}
                    if(opening.state!="ACTIVE")throw new InvalidOperationException("游戏服务还没确认，请重试原操作。");
                    // Package preparation starts only after the scene is ACTIVE, and its progress
                    // text goes to the status label.
                    await GamePackageAdapter.Prepare(game.id,opening.manifest,new Progress<string>(ShowProgress),api.Endpoint,api.SessionToken,cancellation.Token);
                    var id=Guid.NewGuid().ToString();
                    var gameSession=await api.Call<GameSession>("client/game-sessions/"+opening.id+"/resume",
                        new Dictionary<string,string>{{"liveSessionId",opening.live_session_id},{"clientSessionId",id}});
                    // The exit proof is stored before launch, so ReportExited can still report it
                    // if launching or the handoff fails.
                    exits.Remember(opening.id,id,gameSession.exitProof);
                    using(var process=GamePackageAdapter.Launch(game.id,opening,api.Endpoint,platform,id))await GameHost.WaitForHandoff(process,platform);
                    // wasRunning lets Poll detect a later exit of the game.
                    scene=opening; wasRunning=true; pendingOpen=null; await ReadOptions();
                    status.Text="测试游戏已打开。进入一局后送礼即可观察效果；测试观众自动加入孙刘阵营。";
                }catch(Exception error){failed=error;}
            }
            if(failed!=null){
                var err=failed as ApiError;
                // 未完成时，若游戏未在运行，按操作号关闭同一个测试场。
                if(!ProcessInstance.Running("Game")&&(opening!=null||err!=null&&err.Code=="TEST_SCENE_CLOSED")){
                    try{
                        await api.Call<object>("client/game-sessions/"+(opening==null?pendingOpen:opening.id)+"/close",new Dictionary<string,object>());
                        pendingOpen=null;
                    }catch{}
                }
                throw failed;
            }
        }
        /// <summary>
        /// Reloads gifts and viewers, and keeps the previous choices by giftId and uid when they
        /// still exist. Otherwise it falls back to the first gift or to the fallback viewer, which
        /// is always the first entry in the viewer list.
        /// </summary>
        private async Task ReadOptions() {
            if(scene==null)return;
            options=await api.Call<GiftTestOptions>("client/gift-tests/scenes/"+scene.id+"/options");
            var selected=gifts.SelectedItem as GiftTestDefinition;var viewer=viewers.SelectedItem as GiftTestViewer;
            gifts.DataSource=options.entries;
            if(selected!=null)gifts.SelectedItem=options.entries.FirstOrDefault(g=>g.giftId==selected.giftId)??options.entries[0];
            var choices=new[]{options.fallback}.Concat(options.viewers.items??new List<GiftTestViewer>()).ToList();
            viewers.DataSource=choices;
            if(viewer!=null)viewers.SelectedItem=choices.FirstOrDefault(v=>v.uid==viewer.uid)??options.fallback;
            UpdateTotal();
            status.Text=options.viewers.sourceAvailable?"已刷新当前直播间的观众。":"请在盒子的直播连接页连接直播间，收到弹幕后点刷新观众；也可先选测试观众。";
        }
        /// <summary>
        /// quantity is converted to long before multiplying. For example, a gift worth 99 diamonds
        /// times 3 gives 297, while the formal deduction always shows 0.
        /// </summary>
        private void UpdateTotal(){var g=gifts.SelectedItem as GiftTestDefinition;total.Text=g==null?"":"总礼物价值："+(g.singleDiamond*(long)quantity.Value)+" 钻石  ·  正式扣钻："+0;}
        private async Task ReadGiftIcon(){
            var selected=gifts.SelectedItem as GiftTestDefinition;if(selected==null)return;
            try{
                var bytes=await api.ImageBytes("client/gift-tests/icons/"+selected.giftId+".png");
                // A download that finishes after the window closed or after the selection changed
                // is dropped, so a slow response cannot overwrite a newer icon.
                if(closed||gifts.SelectedItem!=selected)return;
                using(var stream=new MemoryStream(bytes)){
                    using(var source=Image.FromStream(stream)){
                        // The image is copied into a new Bitmap so the stream can be disposed; the
                        // old image is disposed only after the new one is shown. Any error leaves
                        // the old icon in place.
                        var replaced=icon.Image;icon.Image=new Bitmap(source);if(replaced!=null)replaced.Dispose();
                    }
                }
            }catch{}
        }
        /// <summary>
        /// A new send builds a body with a fresh operationId; repeat resends the stored body
        /// unchanged, so the server can treat both as the same operation.
        /// </summary>
        private async Task Send(bool repeat) {
            if(scene==null)return;
            if(!repeat) {
                var game=gifts.SelectedItem as GiftTestDefinition;var viewer=viewers.SelectedItem as GiftTestViewer;if(game==null||viewer==null)return;
                pendingOperation=Guid.NewGuid().ToString();
                var body=new Dictionary<string,object>{{"operationId",pendingOperation},{"giftId",game.giftId},{"catalogHash",options.catalogHash},{"quantity",(int)quantity.Value}};
                if(!string.IsNullOrEmpty(viewer.recordId))body.Add("recordId",viewer.recordId);
                pendingGift=body;
            }
            if(pendingGift==null)return;
            status.Text="正在确认本次测试礼物…";
            GiftTestReceipt receipt;
            try{receipt=await api.Call<GiftTestReceipt>("client/gift-tests/scenes/"+scene.id+"/gifts",pendingGift);}
            catch(ApiError error){if(new[]{"VIEWER_NOT_IN_CURRENT_ROOM","TEST_GIFT_INPUT","TEST_CATALOG_CHANGED","TEST_GRANT_REQUIRED","TEST_CARD_REQUIRED","TEST_INPUT","TEST_SCENE_CLOSED"}.Contains(error.Code)){pendingGift=null;pendingOperation=null;}throw;}
            ShowReceipt(receipt);
            // Only these four statuses are final; any other status keeps pendingGift, so retry
            // stays enabled and send stays disabled.
            if(receipt.status=="RECEIVED"||receipt.status=="APPLIED"||receipt.status=="CANCELLED"||receipt.status=="REJECTED")pendingGift=null;
        }
        private void ShowReceipt(GiftTestReceipt receipt) {
            // Any status not listed is shown as still waiting for back-end confirmation.
            var text=receipt.viewerName+" · "+receipt.giftName+" × "+receipt.quantity+" = "+receipt.totalDiamonds+" 钻 · "+(receipt.status=="APPLIED"?"游戏已生效":receipt.status=="CANCELLED"?"本次消息已取消，不会再发送给游戏":receipt.status=="RECEIVED"?"盒子已接收，等游戏生效":receipt.status=="REJECTED"?"未通过校验":"等待后台确认");
            // A line is added only when it differs from the newest history entry, so repeated
            // polls of an unchanged receipt add one line.
            status.Text=text; if(history.Items.Count==0||Convert.ToString(history.Items[0])!=text)history.Items.Insert(0,text);
        }
        private async Task Poll() {
            // Skips the tick while a button action runs, so Poll never races it on scene or
            // pendingGift.
            if(polling||working||closed)return; polling=true;
            try{
                var runningNow=ProcessInstance.Running("Game");
                if(wasRunning&&!runningNow){
                    // 游戏自动退出时也报告退出并清空测试场状态。
                    await exits.ReportExited();
                    // Clears all scene state so Enable unlocks game selection and start again.
                    wasRunning=false;scene=null;options=null;pendingGift=null;pendingOperation=null;
                    status.Text="测试游戏已关闭，可重新启动新测试场。";Enable();
                }
                if(scene==null||pendingOperation==null)return;
                var receipt=await api.Call<GiftTestReceipt>("client/gift-tests/scenes/"+scene.id+"/gifts/"+pendingOperation);
                if(closed)return;
                ShowReceipt(receipt);
                // A final status from polling ends the pending gift, as a send's final result does.
                if(receipt.status=="RECEIVED"||receipt.status=="APPLIED"||receipt.status=="CANCELLED"||receipt.status=="REJECTED"){pendingGift=null;Enable();}
            }catch{if(!closed)status.Text="正在核对测试状态；发送结果不明时请重试原操作。";}finally{polling=false;}
        }
        /// <summary>
        /// Called through the Progress created in OpenGame on the UI thread, so updates are posted
        /// back to that thread.
        /// </summary>
        private void ShowProgress(string text) {
            status.Text=text;
        }
    }
}
