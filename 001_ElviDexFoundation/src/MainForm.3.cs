using System;
using DalriVan;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElviDex.Runtime;

namespace ElviDex.Foundation {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Keys are held weakly, so recording a form here never delays its collection.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, object> watchedForms = new System.Runtime.CompilerServices.ConditionalWeakTable<Form, object>();
	private static readonly Color Navy=DesktopTheme.Ink, Canvas=DesktopTheme.Canvas, Accent=DesktopTheme.Accent, Muted=DesktopTheme.Muted, Success=DesktopTheme.Success;

	private void FitHeader(){
		var actions=new List<Control>{loginButton,refresh,switchAccountButton};
		if(rechargeButton.Parent==header)actions.Add(rechargeButton);actions.Add(languageChoice);
		loginButton.Width=Math.Max(84,TextRenderer.MeasureText(loginButton.Text,loginButton.Font).Width+22);
		refresh.Width=Math.Max(58,TextRenderer.MeasureText(refresh.Text,refresh.Font).Width+22);
		switchAccountButton.Width=Math.Max(86,TextRenderer.MeasureText(switchAccountButton.Text,switchAccountButton.Font).Width+22);
		rechargeButton.Width=Math.Max(140,TextRenderer.MeasureText(rechargeButton.Text,rechargeButton.Font).Width+22);
		int actionWidth=actions.Sum(control=>control.Width)+8*(actions.Count-1),titleMeasured=TextRenderer.MeasureText(title.Text,title.Font).Width+14,available=header.ClientSize.Width-PageInset*2,titleWidth=titleMeasured;
		// The actions drop to a second row when the title and all buttons plus an 8px gap do not
		// fit.
		bool stacked=actionWidth+titleWidth+8>available,hasSub=subtitle.Text.Length>0,hasUpdate=updateNoticeLabel.Text.Length>0;
		int headerBase=stacked?108:74;
		header.Height=headerBase+(hasSub?22:0)+(hasUpdate?22:0);
		// Buttons are laid out right to left from the inset edge with 8px gaps, so the first list
		// entry sits rightmost.
		int right=header.ClientSize.Width-PageInset,actionY=stacked?77:GameNoticeSpace; foreach(var control in actions){control.Location=new Point(right-control.Width,actionY-control.Height/2);right=control.Left-8;}
		title.SetBounds(PageInset,stacked?10:16,Math.Max(1,stacked?available:right-PageInset),42); subtitle.SetBounds(PageInset,headerBase-2,Math.Max(1,available),22); subtitle.Visible=hasSub;
		updateNoticeLabel.SetBounds(PageInset,headerBase+(hasSub?22:0)-2,Math.Max(1,available),22);updateNoticeLabel.Visible=hasUpdate;
	}
	/// <summary>本地始终保留等待模式；用户在“直播连接”页触发真实连接。</summary>
	private async Task MaintainConnection(){
		while(!closing){
			if(collector!=null) collector.RefreshStatus();int wait=1000;
			// While a game process runs and the live page is not shown, the room connection is
			// closed rather than kept.
			if(collector!=null&&ElviDex.Runtime.ProcessInstance.Running("Game")&&(collector.Running||collector.CanReconnect)&&page!="live"){await collector.DisconnectAsync();RefreshLiveState();}
			// A stable running connection is only re-polled every 30 s. Otherwise the loop polls
			// every second.
			if(collector!=null&&collector.Running&&!collector.CanReconnect)wait=30000;await Task.Delay(wait);}
	}

	private void SetFooter(string message,Color color){footerMessage=message;UpdateText(footer,UiText.T(message));footer.ForeColor=color;}

	private async Task Reload(bool reconnecting=false) {
		if(giftTestSession!=null){UpdateGiftTestPresentation();return;}
		bool knownAccountChanged=reconnecting&&account!=null,accountRemoved=reconnecting&&account==null;
		// Each reload takes a new generation number. Any await that returns after another login or
		// reload has bumped accountGeneration must drop its result rather than overwrite newer
		// state.
		int generation=++accountGeneration,heartbeatIdentity=collector==null?0:collector.Identity;
		if(reconnecting)SecureHeartbeatState.FailInFlight();
		string savedToken=reconnecting?null:SessionStore.Load();
		string knownToken=reconnecting?api.SessionToken:null;
		// Only an unchanged, already known session is retried on busy failures. A fresh restore or
		// a changed account gets a single attempt.
		int maxAttempts=knownToken!=null&&!knownAccountChanged?Constants.SessionBusyAttempts:1;
		Exception error=null; SessionCheckResult knownResult=null;
		for(int attempt=1;attempt<=maxAttempts;attempt++){
			try{
				// The known token is set only for this exact check. It is cleared afterwards only
				// if no newer generation has taken over, so a newer login's token is never wiped.
				if(knownToken!=null){api.SessionToken=knownToken;try{knownResult=await api.SessionExactlyAsync(knownAccountChanged);}finally{if(generation==accountGeneration)api.SessionToken=null;};error=null;break;}
				await SyncAccount(!reconnecting&&savedToken!=null);error=null;break;
			}catch(Exception caught){error=caught;if(!reconnecting||knownToken==null||!RetryableAccountFailure(caught)||attempt==maxAttempts)break;SetFooter("账号服务繁忙，正在重试",Muted);await Task.Delay(Constants.SessionBusyRetryDelay);}
		}
		// A newer login or reload finished while this one was waiting, so its outcome wins.
		if(generation!=accountGeneration)return;
		// While reconnecting, timeouts, rejections and busy errors keep the current login and get
		// a softer message. A first sign-in that is rate limited is told how long to wait instead.
		if(knownResult==null&&error!=null){connected=false;SecureHeartbeatState.FailInFlight();ResetIdentitySwitch();string message=ElviDex.Client.AuthenticationHelper.UserMessage(error);if(reconnecting){if(JsonClient.TimedOut(error))message="网络较慢，已保留当前登录";else if(JsonClient.PermissionRejected(error)||JsonClient.RateLimited(error))message="账号卡暂不可用，请稍后重试";else if(RetryableAccountFailure(error))message="账号服务繁忙，请稍后重试";}else if(JsonClient.RateLimited(error))message="“直播账号登录服务”每分钟限制 10 次尝试；"+ElviDex.Client.AuthenticationHelper.RetryText(error)+"后可重新连接，已记录内容不会丢失";
			notice=UiText.T(message);accountMessage=message;SetFooter(reconnecting?accountMessage:notice,reconnecting?Color.FromArgb(185,28,28):Muted);UpdateAccountActions();Render();return;
		}
		CardAccount loadedAccount=knownResult!=null?knownResult.account:api.LastCardAccount;
		PlatformIdentity loadedIdentity=knownResult!=null?knownResult.identity:api.LastIdentity;
		int revision=knownResult!=null?knownResult.credentialVersion?.Revision??0:0;
		bool exactSessionChanged=false,walletDecreased=false;
		if(knownToken!=null){
			var oldAccount=account;walletDecreased=CompareWalletRevision(loadedAccount.wallet_revision,oldAccount.wallet_revision)<0;
			if(oldAccount.card_id!=loadedAccount.card_id||oldAccount.card_number!=loadedAccount.card_number)exactSessionChanged=true;
			if(oldAccount.qa_diamond_balance!=loadedAccount.qa_diamond_balance||walletDecreased)exactSessionChanged=true;
			if(identity!=null&&loadedIdentity!=null)exactSessionChanged=exactSessionChanged||identity.ownerID!=loadedIdentity.ownerID||identity.uid!=loadedIdentity.uid||!identity.tiktokId.Equals(loadedIdentity.tiktokId,StringComparison.OrdinalIgnoreCase);
			if(generation!=accountGeneration)return;
		}
		// If the config request fails, the server entry falls back to the synced cache while an
		// account sync is running, and to the local defaults otherwise.
		ConfigResult loadedConfig;try{loadedConfig=await api.ConfigAsync();}catch{loadedConfig=new ConfigResult{id=accountSyncing?ConfigCache.Entries[ConfigCache.Server].id:LocalConfig.Entries[LocalConfig.Server].id,value={server=accountSyncing?ConfigCache.Entries[ConfigCache.Server].value.server:LocalConfig.Entries[LocalConfig.Server].value.server}};}
		if(generation!=accountGeneration)return;
		// A changed server URL skips the heartbeat advance, so heartbeatState stays null and the
		// early return below cannot fire.
		bool configServerChanged=collector!=null&&collector.BaseUrl!=loadedConfig.value.server;
		var heartbeatState=configServerChanged?null:SecureHeartbeatState.AdvanceBestEffort(heartbeatIdentity,loadedIdentity);bool heartbeatChanged=heartbeatState!=null&&heartbeatState.Changed;
		// Nothing relevant changed, so only the status footer is refreshed and the existing
		// session state is kept.
		if(reconnecting&&!exactSessionChanged&&!configServerChanged&&heartbeatState!=null){notice=UiText.T("当前登录状态正常。");SetFooter(notice,Color.FromArgb(2,128,122));Render();return;}
		SecureHeartbeatState committedHeartbeatState=heartbeatState;
		if(logoutInFlight)return;
		// Stop the old generation before its heartbeat/network result can be interpreted.
		if(reconnecting&&(accountRemoved||knownAccountChanged)){accountSyncing=false;api.InvalidateSession();ConfigCache.InvalidateAll();games=null;config=null;account=null;identity=null;accountMessage=null;ResetIdentitySwitch();gameSessions.Clear();}
		// Games whose policy is FatalClose are collected only when the wallet revision went
		// backwards. A running game is stopped before new state is applied.
		var goneGames=walletDecreased&&games!=null?games.Where(candidate=>Game.EntitlementLossPolicy(candidate.key)==EntitlementLossPolicy.FatalClose).ToList():new List<GameRecord>();if(reconnecting&&goneGames.Count>0&&ElviDex.Runtime.ProcessInstance.Running("Game"))await Game.StopAsync();
		if(generation!=accountGeneration)return;
		List<GameRecord> loadedGames;try{loadedGames=await api.GamesAsync();}catch{loadedGames=games;}
		if(generation!=accountGeneration)return;
		if(reconnecting)await Game.RefreshLocalAsync();
		// A changed heartbeat state makes the old collector unusable, so it is dropped before any
		// new state is applied.
		if(heartbeatChanged){collector?.Dispose();collector=null;}
		// A new account generation must not judge in-flight work by the previous wallet.
		if(reconnecting&&(accountRemoved||knownAccountChanged)){try{collector?.Stop();}catch{}gameSessions.Clear();await Game.FinishAsync(true,"已退出当前账号并关闭游戏，请核验账号后选择【重新连接】");return;}
		// Bumping the generation past this reload makes any other reload still in flight discard
		// its result.
		games=loadedGames;config=loadedConfig;accountGeneration=generation+1;
		// Balances are kept only when the wallet revision is strictly newer than the last
		// purchasable revision. Otherwise they are blanked, and the header then shows the "balance
		// not read" text instead of a number.
		bool walletPurchasable=CompareWalletRevision(loadedAccount.wallet_revision,loadedAccount.last_purchasable_revision)>0;
		// card_id 0 from the server keeps the previously known id. Null strings become empty so
		// later comparisons never see null.
		account=new CardAccount{display_label=loadedAccount.display_label??"",card_id=loadedAccount.card_id==0?(account?.card_id??0):loadedAccount.card_id,card_number=loadedAccount.card_number??"",diamond_balance=walletPurchasable?loadedAccount.diamond_balance??"":"",main_diamond=walletPurchasable?loadedAccount.main_diamond??"":"",qa_diamond_balance=loadedAccount.qa_diamond_balance??"",wallet_revision=loadedAccount.wallet_revision??"",last_purchasable_revision=loadedAccount.last_purchasable_revision??"",server_now=loadedAccount.server_now??""};
		identity=loadedIdentity;accountMessage=null;
		// A failed local save is ignored, and the in-memory login stays valid.
		try{SessionStore.Save(api.SessionToken,account.card_number,identity,revision);}catch{}
		if(collector!=null&&!heartbeatChanged)collector.UpdateBoundChannel(identity);ApplyLoginIcon();
		RaiseHeartbeatStateImmediately(committedHeartbeatState);
		// The weak table attaches the credential-wipe handler at most once per form. It does not
		// keep disposed forms alive.
		foreach (var form in new Form[] { this, rechargeForm }) { if (form == null || form.IsDisposed || watchedForms.TryGetValue(form, out _)) continue; watchedForms.GetValue(form, key => { form.Disposed += (sender, args) => { account = null; identity = null; api.SessionToken = null; RestoreIdentityIcon(); }; return new object();}); }// credential wipe (once per surface)
		// A gift-test session belonging to another owner is closed and the view returns to the
		// live page.
		notice=UiText.T("卡号登录成功，后台可查看账号在线状态。");if(giftTestSession!=null&&giftTestSession.identity.ownerID!=(loadedIdentity?.ownerID??0)){CloseGiftTestWindow();giftTestSession=null;page="live";}
		if(reconnecting)SetFooter(UiText.T("连接保险账号已变化，已重置当前连接"),Color.FromArgb(0,112,105));await UpdateSession();Render();
		if(goneGames.Count>0)await GameSession.EnsurePolicyAsync();
	}

	private void UpdateAccountPresentation(){
		if(giftTestSession!=null){UpdateGiftTestPresentation();return;}bool hasEntry=RechargeForm.HasEntry(account);bool headerChanged=hasEntry!=(rechargeButton.Parent==header);if(headerChanged){if(hasEntry)header.Controls.Add(rechargeButton);else header.Controls.Remove(rechargeButton);}
		if(rechargeForm!=null&&!RechargeForm.HasEntry(account))rechargeForm.HideForModeChange();
		string loginText=UiText.T(string.IsNullOrEmpty(api.SessionToken)?"卡号登录":"退出登录");if(loginButton.Text!=loginText){loginButton.Text=loginText;headerChanged=true;}
		// Inserts a comma before every group of three digits that ends the number, for example
		// "1234567" becomes "1,234,567".
		if(headerChanged)FitHeader();UpdateText(balanceLabel,account==null ? "" : string.IsNullOrEmpty(account.diamond_balance) ? UiText.T("钻石余额暂未读取") : UiText.T(account.wallet_test?"隔离测试余额：":"钻石余额：")+System.Text.RegularExpressions.Regex.Replace(account.diamond_balance,@"\B(?=(\d{3})+(?!\d))",","));
	}

	private void Render() {
		if (closing || content == null) return;
		if (!nav.ContainsKey(page)) page = "home";
		UpdateAccountPresentation();
		UpdateAccountActions();
		// Live controls may change locale without rebuilding the current page.
		if(page=="live"&&liveIdBox!=null&&!liveIdBox.IsDisposed){RefreshLiveState();ApplyLanguage(this);return;}
		// Cached page controls are nulled before disposal, so refresh methods see null instead of
		// disposed controls.
		liveStatusLabel=liveDetailLabel=liveIdentityLabel=null;
		liveIdBox=null;liveToggleButton=null;viewLivePageButton=liveCommentsButton=null;homeLiveStatusLabel=homeStreamerLabel=homeAccountDetail=homeAnnouncement=null;gameNoticeLabel=null;fitPage=null;
		content.SuspendLayout();
		// The list is copied first because removing controls while enumerating the collection
		// would invalidate it.
		foreach (var child in content.Controls.Cast<Control>().ToArray()) {
			content.Controls.Remove(child);
			child.Dispose();
		}
		foreach (var item in nav) {
			bool selected=item.Key==page;
			item.Value.BackColor=selected?DesktopTheme.SidebarSelected:DesktopTheme.Sidebar;
			item.Value.ForeColor=DesktopTheme.SidebarText;
			item.Value.FlatAppearance.BorderColor=selected?DesktopTheme.Gold:DesktopTheme.Sidebar;
		}
		if(giftTestSession!=null&&page!="settings")GiftTestPage();
		else if (page == "home") Home();
		else if (page == "games") Games();
		else if (page == "live") Live();
		else Settings();
		ApplyLanguage(this);
		content.ResumeLayout();
		// Runs after ResumeLayout so widths are computed from the final client size.
		if(fitPage!=null)fitPage();
	}

	private void Heading(string heading) {
		UpdateText(title,heading);UpdateText(subtitle,"");FitHeader();
	}
	private void RefreshHomeAccount(){
		if(homeStreamerLabel==null)return;
		string streamer=account==null?UiText.T("尚未登录"):UiText.T("尚未绑定主播");
		if(account!=null&&identity!=null&&!String.IsNullOrWhiteSpace(identity.nickname))streamer=identity.nickname;else if(account!=null&&identity!=null&&!String.IsNullOrWhiteSpace(identity.tiktokId))streamer="@"+identity.tiktokId;
		UpdateText(homeStreamerLabel,streamer);
		UpdateText(homeAccountDetail,account==null?UiText.T(String.IsNullOrEmpty(accountMessage)?"使用卡号、密码与 TikTok ID 登录":accountMessage):account.card_number+(identity==null?"":"\nTikTok："+identity.tiktokId+"\nUID："+identity.uid));
		homeAccountDetail.ForeColor=account==null&&!String.IsNullOrEmpty(accountMessage)?Color.FromArgb(185,28,28):Muted;
	}
	private void Home() {
		Heading(UiText.T("首页"));
		// The account card takes two fifths after the 16px gap. For example, a width of 816 gives
		// 320 for the account card and 480 for the live card.
		int width=PageWidth,accountWidth=(width-16)*2/5,liveWidth=width-16-accountWidth;
		var accountPanel=Card(PageInset,22,accountWidth,205,false);
		accountPanel.Controls.Add(LabelAt(UiText.T("当前主播"),22,20,accountWidth-44,26,9,Muted,true));
		homeStreamerLabel=LabelAt("",22,55,accountWidth-44,36,18,Navy,true);accountPanel.Controls.Add(Stretch(homeStreamerLabel));
		homeAccountDetail=LabelAt("",22,107,accountWidth-44,82,9,Muted,false);accountPanel.Controls.Add(Stretch(homeAccountDetail));
		RefreshHomeAccount();
		var live=Card(PageInset+accountWidth+16,22,liveWidth,205,true);
		var logo=DesktopBrand.LogoAt(liveWidth-130,50,100);logo.BackColor=Color.Transparent;logo.Anchor=AnchorStyles.Top|AnchorStyles.Right;live.Controls.Add(logo);
		var liveTitle=LabelAt(UiText.T("直播状态"),22,23,liveWidth-158,PageInset,9,DesktopTheme.BannerText,true);liveTitle.BackColor=Color.Transparent;live.Controls.Add(Stretch(liveTitle));
		homeLiveStatusLabel=LabelAt(collector==null?UiText.T("尚未连接"):collector.DisplayStatus,22,53,liveWidth-158,PageInset*3,22,Color.White,true);homeLiveStatusLabel.BackColor=Color.Transparent;live.Controls.Add(Stretch(homeLiveStatusLabel));
		live.Controls.Add(ButtonAt(UiText.T("查看直播连接"),22,143,156,delegate{ page="live";Render(); },false));
		var game=Card(PageInset,243,width,86,false);
		game.Controls.Add(LabelAt(UiText.T("游戏中心"),22,12,240,26,13,Navy,true));
		game.Controls.Add(Stretch(LabelAt(UiText.T("已同步 ")+games.Count+UiText.T(" 个游戏。可查看开播文档并启动已授权的游戏。"),22,45,width-229,PageInset+8,9,Muted,false)));
		var openGame=ButtonAt(UiText.T("打开游戏中心"),width-179,23,156,delegate{ page="games";Render(); },false);openGame.Anchor=AnchorStyles.Top|AnchorStyles.Right;game.Controls.Add(openGame);
		var boxAnnouncement=Card(24,345,width,118,false);
		boxAnnouncement.Controls.Add(LabelAt(UiText.T("公告"),22,13,120,PageInset,11,Navy,true));
		homeAnnouncement=LabelAt(config==null?UiText.T(notice):config.value.announcement,22,44,width-45,63,9,Muted,false);boxAnnouncement.Controls.Add(Stretch(homeAnnouncement));
		content.Controls.AddRange(new Control[]{accountPanel,live,game,boxAnnouncement});
		fitPage=delegate{
			int w=PageWidth,wAccount=(w-16)*2/5;
			accountPanel.Width=wAccount;live.Left=PageInset+wAccount+16;live.Width=w-16-wAccount;game.Width=boxAnnouncement.Width=w;
		};
	}

	private async Task ShowRecharge() {
		var result=await api.RechargeViewAsync();
		rechargeForm.ShowRecharge(result);
	}
	private void Live() {
		// A five-eighths split, for example a width of 816 gives 500 on the left and 300 on the
		// right.
		int width=PageWidth,left=(width-16)*5/8,right=width-16-left;
				var pnl=Card(PageInset,22,left,296,false);
		liveStatusLabel=LabelAt("",22,21,left-44,45,17,Navy,true);pnl.Controls.Add(Stretch(liveStatusLabel));
		liveIdentityLabel=LabelAt("",22,78,left-44,PageInset*2-5,9,Muted,false);pnl.Controls.Add(Stretch(liveIdentityLabel));
		pnl.Controls.Add(LabelAt("TikTok ID",22,135,200,PageInset,10,Navy,true));
		liveIdBox=new TextBox{Location=new Point(22,172),Width=left-194,ReadOnly=true,ForeColor=Muted,BackColor=Canvas,BorderStyle=BorderStyle.FixedSingle};pnl.Controls.Add(Stretch(liveIdBox));
		liveToggleButton=ButtonAt("",left-160,165,138,async delegate{ await ToggleLive(); },true);liveToggleButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;pnl.Controls.Add(liveToggleButton);
		liveDetailLabel=LabelAt("",22,220,left-44,65,9,Muted,false);pnl.Controls.Add(Stretch(liveDetailLabel));
		var tools=Card(PageInset+left+16,22,right,142,false);
		viewLivePageButton=ButtonAt("",16,21,right-32,delegate{ if(collector!=null)collector.ShowPage(); },false);tools.Controls.Add(Stretch(viewLivePageButton));
		liveCommentsButton=ButtonAt("",16,77,right-32,async delegate{ await ShowLiveComments(); },false);tools.Controls.Add(Stretch(liveCommentsButton));
		content.Controls.AddRange(new Control[]{pnl,tools});fitPage=delegate{int w=PageWidth,wLeft=(w-16)*5/8;pnl.Width=wLeft;tools.Left=PageInset+wLeft+16;tools.Width=w-16-wLeft;};UpdateLiveLanguage();RefreshLiveState();
	}
		private void UpdateLiveLanguage(){ Heading(UiText.T("直播连接"));UpdateText(viewLivePageButton,UiText.T("查看直播页"));UpdateText(liveCommentsButton,UiText.T("最近文字弹幕")); }
			private static void UpdateText(Control control,string value){if(control!=null&&!control.IsDisposed&&control.Text!=value)control.Text=value;}
			private void RefreshLiveState(){if(closing||IsDisposed)return;
				if(page=="home"){UpdateText(homeLiveStatusLabel,collector==null?UiText.T("尚未连接"):collector.DisplayStatus);return;}
				if(page!="live"||liveIdBox==null||liveIdBox.IsDisposed)return;
				UpdateText(liveStatusLabel,collector==null?UiText.T("直播尚未连接"):collector.DisplayStatus);
				var liveIdentity=giftTestSession==null?identity:giftTestSession.identity;
				UpdateText(liveIdentityLabel,liveIdentity==null?UiText.T("先使用卡号、密码和 TikTok ID 登录，核验并绑定主播。"):UiText.T("已绑定主播：")+liveIdentity.nickname+" · UID："+liveIdentity.uid);
				UpdateText(liveIdBox,liveIdentity==null?UiText.T("尚未登录主播账号"):liveIdentity.tiktokId);bool running=collector!=null&&collector.Running,reconnect=running&&collector.CanReconnect;bool visible=!running||reconnect;
				// The button is enabled only when idle, with no logout or identity change pending,
				// an identity present, and the matching session connected.
				UpdateText(liveToggleButton,UiText.T(reconnect?"重新连接":"连接直播"));liveToggleButton.Visible=visible;liveToggleButton.Enabled=visible&&!liveBusy&&!logoutInFlight&&!identitySwitching&&!identityUncertain&&liveIdentity!=null&&(giftTestSession==null?connected:giftTestConnected);
				UpdateText(liveDetailLabel,!string.IsNullOrEmpty(accountMessage)?UiText.T(accountMessage):collector==null?UiText.T("连接后可在这里查看互动接收和同步进度。"):collector.DisplayDetail);
			}
	private async Task ToggleLive(){
		// A gift-test session uses its own identity. A running connection is stopped, and
		// otherwise it optionally disconnects and reopens with the test identity.
		if(giftTestSession!=null){if(liveBusy||collector==null)return;if(collector.Running){liveBusy=true;UpdateText(liveToggleButton,UiText.T("正在停止"));liveToggleButton.Enabled=false;await collector.DisconnectAsync();liveBusy=false;RefreshLiveState();return;}
		 try{if(collector.CanReconnect){liveBusy=true;UpdateText(liveToggleButton,UiText.T("正在重连"));liveToggleButton.Enabled=false;await collector.DisconnectAsync();}
		     var state=await BaseLaunch.InitialAsync(giftTestSession.identity,AppLifetime.Cancellation);collector.ConnectOpening(state);}
		 catch(Exception error){if(!IsDisposed)UpdateText(liveDetailLabel,UserError.FriendlyMessage(error));}
		 finally{liveBusy=false;RefreshLiveState();}return;}
 		if(collector==null){if(account==null){ShowCardLogin();return;}notice="先登录主播账号后再连接直播。";Render();return;}
 		if(liveBusy)return;liveBusy=true;
		try{
			// The disclosure is shown before every new connect or reconnect, together with the
			// lease wait.
			if(!collector.Running||collector.CanReconnect) await ShowLiveConnectDisclosure(collector.NextLeaseWaitMilliseconds,collector.CanReconnect);
			// Same-session retry never releases the ready gate or peek-handler.
			if(collector.Running&&collector.CanReconnect){
				UpdateText(liveToggleButton,UiText.T("正在重新连接"));liveToggleButton.Enabled=false;
				await collector.RefreshBindingAsync();
				await collector.ReconnectAsync();
			}else{
				// A pending heartbeat change blocks a new connection. The message text is matched
				// again in the catch to be shown verbatim.
				if(SecureHeartbeatState.Get(collector.Identity).Changed)throw new InvalidOperationException("正在更新账号保护，请稍候后再连接");
				var state=await BaseLaunch.InitialAsync(identity,AppLifetime.Cancellation);
				collector.ConnectOpening(state);accountMessage=""; notice="正在连接直播服务。";
			}
		}
		catch(Exception error){var launchCanceled=logoutInFlight||AppLifetime.Closing;accountMessage=launchCanceled?"已取消连接，请核对账号后再试":String.Equals(error.Message,"正在更新账号保护，请稍候后再连接",StringComparison.Ordinal)?error.Message:UserError.FriendlyMessage(error);notice=accountMessage;if(SecureHeartbeatState.Get(HistoricalConnectionIdentity).Changed){var ownerSafe=new List<GameRecord>(games??new List<GameRecord>());EnterSecureLockdown(logoutInFlight?futureConnectionBlocked:false,allowIdleUpdate:!currentGamesRunning,ownerSafeGames:ownerSafe);}SetFooter(accountMessage,Color.FromArgb(185,28,28));
            Log.Warning("Live connection failed: " + error);}
		finally{liveBusy=false;UpdateAccountActions();RefreshLiveState();Render();}
	}
	private void Settings() {
		Heading(UiText.T("设置"));int width=PageWidth;
		var path=Card(PageInset,22,width,191,false);content.Controls.Add(path);
		path.Controls.Add(LabelAt(UiText.T("游戏安装位置"),22,18,330,31,15,Navy,true));
		path.Controls.Add(Stretch(new TextBox{Location=new Point(22,62),Width=width-44,ReadOnly=true,Text=BoxPreferences.GamesRoot,BackColor=Canvas,
				BorderStyle=BorderStyle.FixedSingle,AccessibleName=UiText.T("当前游戏安装位置")}));
		var saved=BoxPreferences.Saved;bool restartNeeded=BoxPreferences.GamesPath(saved)!=BoxPreferences.GamesRoot;
		path.Controls.Add(Stretch(LabelAt(restartNeeded?UiText.T("下次启动使用：")+BoxPreferences.GamesPath(saved):UiText.T("修改位置后，下次启动生效；旧游戏文件保留。"),
			22,100,width-44,PageInset+10,9,Muted,false)));
		var editPath=ButtonAt(UiText.T("修改游戏地址"),22,138,170,delegate{ ShowPreferences(); },true);
                editPath.Enabled=!busy&&!ElviDex.Runtime.ProcessInstance.Running("Game");path.Controls.Add(editPath);
		var boxAnnouncement=Card(PageInset,229,width,82,false);content.Controls.Add(boxAnnouncement);
		boxAnnouncement.Controls.Add(LabelAt(UiText.T("公告"),22,PageInset,210,35,15,Navy,true));
		var noticeButton=ButtonAt(UiText.T("查看公告"),width-192,22,170,async delegate{ await ShowBoxAnnouncement(); },false);noticeButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;boxAnnouncement.Controls.Add(noticeButton);
		fitPage=FitWidePage;
	}

	private void ShowCardLogin(){
		using(var login=new CardLoginForm(deviceId)){
			if(login.ShowDialog(this)!=DialogResult.OK||login.Result==null)return;
			if(login.Result.giftTest){
				if(collector!=null&&collector.Running||ElviDex.Runtime.ProcessInstance.Running("Game")){MessageBox.Show(this,"请先关闭当前直播连接和游戏，再进入礼物测试。","ObdaRex");return;}
				// Bumping the generation makes any in-flight reload ignore its result once gift
				// test mode starts.
				if(collector!=null){collector.Dispose();collector=null;}accountGeneration++;ResetIdentitySwitch();
				giftTestSession=login.Result;giftTestConnected=true;page="live";Render();ShowGiftTestWindow();return;
			}
			// The generation is bumped before the new credentials are assigned, so older reloads
			// cannot replace them.
			accountGeneration++;ResetIdentitySwitch();ClearDisabledGameClose();gameSessions.Clear();account=login.Result.account;identity=login.Result.identity;api.SessionToken=login.Result.token;accountMessage="";notice=UiText.T("卡号登录成功，后台可查看账号在线状态。");
			try{SessionStore.Save(api.SessionToken,account.card_number,identity,login.Result.credentialVersion);}
			catch{notice=UiText.T("登录成功；本机会话保存失败，下次启动需要重新登录。");}
			Render();
		}
	}
	/// <summary>
	/// Compares decimal revision strings without parsing them, so any length works with no
	/// overflow. Leading zeros are stripped, a longer string is the larger number, and equal
	/// lengths compare by ordinal. For example "0099" against "100" gives 2 digits against 3, so
	/// the result is negative. Null and "0" compare equal.
	/// </summary>
	private static int CompareWalletRevision(string left,string right){left=(left??"0").TrimStart('0');right=(right??"0").TrimStart('0');return left.Length!=right.Length?left.Length.CompareTo(right.Length):string.CompareOrdinal(left,right);}
	private async Task SyncAccount(bool allowSavedRecovery=false) {
		Log.Debug("Refreshing account status");
		// The generation and heartbeat identity are captured before any await, so the later checks
		// compare against this starting point.
		int networkGeneration=accountGeneration,syncHeartbeatIdentity=collector==null?0:collector.Identity; CardSession result;
		{string savedToken=null;if(!allowSavedRecovery){savedToken=api.SessionToken;api.SessionToken=null;}result=await api.RestoreCardSessionAsync(savedToken);}
		// A newer login result owns the current state; do not restore or render the old one.
		if (networkGeneration!=accountGeneration) return;
		SessionStore.Save(api.SessionToken,result.account.card_number,result.identity,result.credentialVersion);
		await Game.RefreshLocalAsync();
		if (networkGeneration!=accountGeneration) return;
		var freshAccount=result.account??new CardAccount();
		bool walletPurchasable=CompareWalletRevision(freshAccount.wallet_revision,freshAccount.last_purchasable_revision)>0;
		account=new CardAccount{
			display_label=freshAccount.display_label??"",
			card_id=freshAccount.card_id==0?(account?.card_id??0):freshAccount.card_id,
			card_number=freshAccount.card_number??"",
			diamond_balance=walletPurchasable?freshAccount.diamond_balance??"":"",
			main_diamond=walletPurchasable?freshAccount.main_diamond??"":"",
			qa_diamond_balance=freshAccount.qa_diamond_balance??"",
			wallet_revision=freshAccount.wallet_revision??"",
			last_purchasable_revision=freshAccount.last_purchasable_revision??"",
			server_now=freshAccount.server_now??""};
		// identity is never null after a sync, which keeps the later comparisons free of null
		// checks.
		identity=result.identity??new PlatformIdentity();
		if(collector!=null){
			var state=SecureHeartbeatState.AdvanceBestEffort(syncHeartbeatIdentity,identity);
			// A changed heartbeat state disposes the collector at once. An unchanged one only
			// rebinds the channel to the new identity.
			if(state.Changed){collector.Dispose();collector=null;RaiseHeartbeatStateImmediately(state);}
			else collector.UpdateBoundChannel(identity);
		}
		ApplyLoginIcon();
	}

    private static void PrepareLocalProbe(){DravoliaAdapter.PrepareLocalProbe();}
    /// <summary>
    /// The collector is disposed first, before the shared api that it may still use.
    /// </summary>
    private void OnMainFormClosed(object sender, FormClosedEventArgs e){if(collector!=null)collector.Dispose();gameProcessWatch.Dispose();heartbeat.Dispose();api.Dispose();}
}
}
