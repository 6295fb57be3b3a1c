/*
 * Builds and refreshes the main window's header, footer and its four content pages (home, games,
 * live connection, settings) and handles card login. Render is the central path: it syncs the
 * account controls, clears the per-page control fields, disposes the old page, repaints the
 * sidebar and calls one page builder. Each builder stores the controls that later refreshes
 * update, such as RefreshLiveState and RefreshHomeAccount, and sets fitPage to resize its cards. A
 * gift-test login swaps the normal account flow for a separate session that later renders replace
 * with the gift-test page.
 */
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
        /// ConditionalWeakTable holds its Form keys weakly, so an entry here does not keep a closed
        /// form alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, object> watchedForms = new ConditionalWeakTable<Form, object>();
	private static readonly Color Navy=DesktopTheme.Ink, Canvas=DesktopTheme.Canvas, Accent=DesktopTheme.Accent, Muted=DesktopTheme.Muted, Success=DesktopTheme.Success;

	/// <summary>
	/// Places the header's action buttons right to left and sizes the title, subtitle and update
	/// notice. If the buttons and title do not fit on one row, it switches to a stacked layout with
	/// the buttons below the title.
	/// </summary>
	private void FitHeader(){
		// List order is placement order from the right edge, so the login button ends up
		// rightmost.
		var actions=new List<Control>{loginButton,refresh,switchAccountButton};
		if(rechargeButton.Parent==header)actions.Add(rechargeButton);actions.Add(languageChoice);
		// Each button is its text width plus 22 pixels, but never below a minimum; e.g. a 60-pixel
		// label gives max(84, 82) = 84.
		loginButton.Width=Math.Max(84,TextRenderer.MeasureText(loginButton.Text,loginButton.Font).Width+22);
		refresh.Width=Math.Max(58,TextRenderer.MeasureText(refresh.Text,refresh.Font).Width+22);
		switchAccountButton.Width=Math.Max(86,TextRenderer.MeasureText(switchAccountButton.Text,switchAccountButton.Font).Width+22);
		rechargeButton.Width=Math.Max(140,TextRenderer.MeasureText(rechargeButton.Text,rechargeButton.Font).Width+22);
		int actionWidth=actions.Sum(control=>control.Width)+8*(actions.Count-1),titleMeasured=TextRenderer.MeasureText(title.Text,title.Font).Width+14,available=header.ClientSize.Width-PageInset*2,titleWidth=titleMeasured;
		// Stacked when buttons, title and an 8-pixel gap exceed the width inside the page insets.
		bool stacked=actionWidth+titleWidth+8>available,hasSub=subtitle.Text.Length>0,hasUpdate=updateNoticeLabel.Text.Length>0;
		int headerBase=stacked?108:74;
		// The subtitle and the update notice each add a 22-pixel line below the base height: 74 on
		// one row, 108 stacked.
		header.Height=headerBase+(hasSub?22:0)+(hasUpdate?22:0);
		// Buttons are vertically centred on actionY; after each one, right moves to its left edge
		// minus an 8-pixel gap.
		int right=header.ClientSize.Width-PageInset,actionY=stacked?77:37; foreach(var control in actions){control.Location=new Point(right-control.Width,actionY-control.Height/2);right=control.Left-8;}
		// On one row the title only gets the space left of the leftmost button; Math.Max keeps
		// every width at least 1.
		title.SetBounds(PageInset,stacked?10:16,Math.Max(1,stacked?available:right-PageInset),42); subtitle.SetBounds(PageInset,headerBase-2,Math.Max(1,available),22); subtitle.Visible=hasSub;
		updateNoticeLabel.SetBounds(PageInset,headerBase+(hasSub?22:0)-2,Math.Max(1,available),22);updateNoticeLabel.Visible=hasUpdate;
	}

	/// <summary>
	/// footerMessage keeps the untranslated message while the footer shows its translation.
	/// </summary>
	private void SetFooter(string message,Color color){footerMessage=message;UpdateText(footer,UiText.T(message));footer.ForeColor=color;}


	private void UpdateAccountPresentation(){
		// An active gift-test session uses its own presentation and skips the card-account logic.
		// The recharge button is added to or removed from the header only when the account's entry
		// state differs from its current membership.
		if(giftTestSession!=null){UpdateGiftTestPresentation();return;}bool hasEntry=RechargeForm.HasEntry(account);bool headerChanged=hasEntry!=(rechargeButton.Parent==header);if(headerChanged){if(hasEntry)header.Controls.Add(rechargeButton);else header.Controls.Remove(rechargeButton);}
		if(rechargeForm!=null&&!RechargeForm.HasEntry(account))rechargeForm.HideForModeChange();
		// The button offers login when there is no session token and logout otherwise; relayout
		// happens only when the header actually changed.
		string loginText=UiText.T(string.IsNullOrEmpty(api.SessionToken)?"卡号登录":"退出登录");if(loginButton.Text!=loginText){loginButton.Text=loginText;headerChanged=true;}
		// The regex puts a comma before every group of three digits counted from the right, never
		// at the start: "1234567" becomes "1,234,567".
		if(headerChanged)FitHeader();UpdateText(balanceLabel,account==null ? "" : string.IsNullOrEmpty(account.diamond_balance) ? UiText.T("钻石余额暂未读取") : UiText.T(account.wallet_test?"隔离测试余额：":"钻石余额：")+System.Text.RegularExpressions.Regex.Replace(account.diamond_balance,@"\B(?=(\d{3})+(?!\d))",","));
	}

	/// <summary>
	/// Rebuilds the current page from scratch, except the live page when its controls still exist.
	/// </summary>
	private void Render() {
		if (closing || content == null) return;
		// Unknown page keys fall back to the home page.
		if (!nav.ContainsKey(page)) page = "home";
		UpdateAccountPresentation();
		UpdateAccountActions();
		// Live controls may change locale without rebuilding the current page.
		if(page=="live"&&liveIdBox!=null&&!liveIdBox.IsDisposed){RefreshLiveState();ApplyLanguage(this);return;}
		// Clearing these fields before disposal makes the refresh methods, which check them for
		// null, skip controls from the previous page.
		liveStatusLabel=liveDetailLabel=liveIdentityLabel=null;
		liveIdBox=null;liveToggleButton=null;viewLivePageButton=liveCommentsButton=null;homeLiveStatusLabel=homeStreamerLabel=homeAccountDetail=homeAnnouncement=null;gameNoticeLabel=null;fitPage=null;
		content.SuspendLayout();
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
		// A gift-test session replaces every page except settings.
		if(giftTestSession!=null&&page!="settings")GiftTestPage();
		else if (page == "home") Home();
		else if (page == "games") Games();
		else if (page == "live") Live();
		else Settings();
		// Language is applied before layout resumes, and fitPage runs last so the new cards match
		// the current width.
		ApplyLanguage(this);
		content.ResumeLayout();
		if(fitPage!=null)fitPage();
	}

	private void Heading(string heading) {
		UpdateText(title,heading);UpdateText(subtitle,"");FitHeader();
	}
	/// <summary>
	/// Does nothing unless the home page is built. The nickname is shown first, then "@" plus the
	/// TikTok ID, else a not-logged-in or not-bound message.
	/// </summary>
	private void RefreshHomeAccount(){
		if(homeStreamerLabel==null)return;
		string streamer=account==null?UiText.T("尚未登录"):UiText.T("尚未绑定主播");
		if(account!=null&&identity!=null&&!String.IsNullOrWhiteSpace(identity.nickname))streamer=identity.nickname;else if(account!=null&&identity!=null&&!String.IsNullOrWhiteSpace(identity.tiktokId))streamer="@"+identity.tiktokId;
		UpdateText(homeStreamerLabel,streamer);
		UpdateText(homeAccountDetail,account==null?UiText.T(String.IsNullOrEmpty(accountMessage)?"使用卡号、密码与 TikTok ID 登录":accountMessage):account.card_number+(identity==null?"":"\nTikTok："+identity.tiktokId+"\nUID："+identity.uid));
		// Red only when logged out with a pending account message, which then replaces the default
		// login prompt.
		homeAccountDetail.ForeColor=account==null&&!String.IsNullOrEmpty(accountMessage)?Color.FromArgb(185,28,28):Muted;
	}
	private void Home() {
		Heading(UiText.T("首页"));
		// The account card takes two fifths of the width left after the gap; e.g. 1000 pixels and
		// a 20-pixel gap give 392 and 588.
		int width=PageWidth,accountWidth=(width-CardGap)*2/5,liveWidth=width-CardGap-accountWidth;
		var accountPanel=Card(PageInset,22,accountWidth,205,false);
		accountPanel.Controls.Add(LabelAt(UiText.T("当前主播"),22,20,accountWidth-44,26,9,Muted,true));
		homeStreamerLabel=LabelAt("",22,55,accountWidth-44,36,18,Navy,true);accountPanel.Controls.Add(Stretch(homeStreamerLabel));
		homeAccountDetail=LabelAt("",22,107,accountWidth-44,82,9,Muted,false);accountPanel.Controls.Add(Stretch(homeAccountDetail));
		RefreshHomeAccount();
		var live=Card(PageInset+accountWidth+CardGap,22,liveWidth,205,true);
		var logo=DesktopBrand.LogoAt(liveWidth-130,50,100);logo.BackColor=Color.Transparent;logo.Anchor=AnchorStyles.Top|AnchorStyles.Right;live.Controls.Add(logo);
		var liveTitle=LabelAt(UiText.T("直播状态"),22,23,liveWidth-158,24,9,DesktopTheme.BannerText,true);liveTitle.BackColor=Color.Transparent;live.Controls.Add(Stretch(liveTitle));
		homeLiveStatusLabel=LabelAt(collector==null?UiText.T("尚未连接"):collector.DisplayStatus,22,53,liveWidth-158,72,22,Color.White,true);homeLiveStatusLabel.BackColor=Color.Transparent;live.Controls.Add(Stretch(homeLiveStatusLabel));
		live.Controls.Add(ButtonAt(UiText.T("查看直播连接"),22,143,156,delegate{ page="live";Render(); },false));
		var game=Card(PageInset,243,width,86,false);
		game.Controls.Add(LabelAt(UiText.T("游戏中心"),22,12,240,26,13,Navy,true));
		game.Controls.Add(Stretch(LabelAt(UiText.T("已同步 ")+games.Count+UiText.T(" 个游戏。可查看开播文档并启动已授权的游戏。"),22,45,width-229,32,9,Muted,false)));
		var openGame=ButtonAt(UiText.T("打开游戏中心"),width-179,23,156,delegate{ page="games";Render(); },false);openGame.Anchor=AnchorStyles.Top|AnchorStyles.Right;game.Controls.Add(openGame);
		var boxAnnouncement=Card(PageInset,345,width,118,false);
		boxAnnouncement.Controls.Add(LabelAt(UiText.T("公告"),22,13,120,24,11,Navy,true));
		// Without a loaded config, the translated local notice stands in for the server
		// announcement.
		homeAnnouncement=LabelAt(config==null?UiText.T(notice):config.value.announcement,22,44,width-45,63,9,Muted,false);boxAnnouncement.Controls.Add(Stretch(homeAnnouncement));
		content.Controls.AddRange(new Control[]{accountPanel,live,game,boxAnnouncement});
		// Resizing recomputes only widths and the live card's left edge; card heights and vertical
		// positions stay fixed.
		fitPage=delegate{
			int w=PageWidth,wAccount=(w-CardGap)*2/5;
			accountPanel.Width=wAccount;live.Left=PageInset+wAccount+CardGap;live.Width=w-CardGap-wAccount;game.Width=boxAnnouncement.Width=w;
		};
	}

	private void Live() {
		// The connection panel takes five eighths of the width after the gap, the tools card the
		// rest.
		int width=PageWidth,left=(width-CardGap)*5/8,right=width-CardGap-left;
				var panel=Card(PageInset,22,left,296,false);
		liveStatusLabel=LabelAt("",22,21,left-44,45,17,Navy,true);panel.Controls.Add(Stretch(liveStatusLabel));
		liveIdentityLabel=LabelAt("",22,78,left-44,43,9,Muted,false);panel.Controls.Add(Stretch(liveIdentityLabel));
		panel.Controls.Add(LabelAt("TikTok ID",22,135,200,24,10,Navy,true));
		liveIdBox=new TextBox{Location=new Point(22,172),Width=left-194,ReadOnly=true,ForeColor=Muted,BackColor=Canvas,BorderStyle=BorderStyle.FixedSingle};panel.Controls.Add(Stretch(liveIdBox));
		liveToggleButton=ButtonAt("",left-160,165,138,async delegate{ await ConnectLive(); },true);liveToggleButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;panel.Controls.Add(liveToggleButton);
		liveDetailLabel=LabelAt("",22,220,left-44,65,9,Muted,false);panel.Controls.Add(Stretch(liveDetailLabel));
		var tools=Card(PageInset+left+CardGap,22,right,142,false);
		viewLivePageButton=ButtonAt("",16,21,right-32,delegate{ if(collector!=null)collector.ShowPage(); },false);tools.Controls.Add(Stretch(viewLivePageButton));
		liveCommentsButton=ButtonAt("",16,77,right-32,async delegate{ await RecentComments(); },false);tools.Controls.Add(Stretch(liveCommentsButton));
		// The buttons are created with empty text and filled by the language and state refresh
		// that follow.
		content.Controls.AddRange(new Control[]{panel,tools});fitPage=delegate{int w=PageWidth,wLeft=(w-CardGap)*5/8;panel.Width=wLeft;tools.Left=PageInset+wLeft+CardGap;tools.Width=w-CardGap-wLeft;};UpdateLiveLanguage();RefreshLiveState();
	}
		private void UpdateLiveLanguage(){ Heading(UiText.T("直播连接"));UpdateText(viewLivePageButton,UiText.T("查看直播页"));UpdateText(liveCommentsButton,UiText.T("最近文字弹幕")); }
			/// <summary>
			/// Ignores null or disposed controls and assigns only changed text, so callers may pass
			/// fields that Render has cleared.
			/// </summary>
			private static void UpdateText(Control control,string value){if(control!=null&&!control.IsDisposed&&control.Text!=value)control.Text=value;}
			private void RefreshLiveState(){if(closing||IsDisposed)return;
				// On the home page only the status line exists, so nothing else is touched.
				if(page=="home"){UpdateText(homeLiveStatusLabel,collector==null?UiText.T("尚未连接"):collector.DisplayStatus);return;}
				if(page!="live"||liveIdBox==null||liveIdBox.IsDisposed)return;
				UpdateText(liveStatusLabel,collector==null?UiText.T("直播尚未连接"):collector.DisplayStatus);
				// A gift-test session shows its own bound identity instead of the card account's.
				var liveIdentity=giftTestSession==null?identity:giftTestSession.identity;
				UpdateText(liveIdentityLabel,liveIdentity==null?UiText.T("先使用卡号、密码和 TikTok ID 登录，核验并绑定主播。"):UiText.T("已绑定主播：")+liveIdentity.nickname+" · UID："+liveIdentity.uid);
				// The toggle is hidden while the collector runs, unless it reports it can
				// reconnect.
				UpdateText(liveIdBox,liveIdentity==null?UiText.T("尚未登录主播账号"):liveIdentity.tiktokId);bool running=collector!=null&&collector.Running,reconnect=running&&collector.CanReconnect;bool visible=!running||reconnect;
				// Enabled only with no live, logout or identity-switch operation pending, a known
				// identity, and the connected flag matching the session type.
				UpdateText(liveToggleButton,UiText.T(reconnect?"重新连接":"连接直播"));liveToggleButton.Visible=visible;liveToggleButton.Enabled=visible&&!liveBusy&&!logoutInFlight&&!identitySwitching&&!identityUncertain&&liveIdentity!=null&&(giftTestSession==null?connected:giftTestConnected);
				// A pending account message takes priority over the collector's detail text.
				UpdateText(liveDetailLabel,!string.IsNullOrEmpty(accountMessage)?UiText.T(accountMessage):collector==null?UiText.T("连接后可在这里查看互动接收和同步进度。"):collector.DisplayDetail);
			}
	private void Settings() {
		Heading(UiText.T("设置"));int width=PageWidth;
		var path=Card(PageInset,22,width,191,false);content.Controls.Add(path);
		path.Controls.Add(LabelAt(UiText.T("游戏安装位置"),22,18,330,31,15,Navy,true));
		path.Controls.Add(Stretch(new TextBox{Location=new Point(22,62),Width=width-44,ReadOnly=true,Text=BoxPreferences.GamesRoot,BackColor=Canvas,
				BorderStyle=BorderStyle.FixedSingle,AccessibleName=UiText.T("当前游戏安装位置")}));
		// When the saved path differs from the active root, the change takes effect on the next
		// start, so that path is shown.
		var saved=BoxPreferences.Saved;bool restartNeeded=BoxPreferences.GamesPath(saved)!=BoxPreferences.GamesRoot;
		path.Controls.Add(Stretch(LabelAt(restartNeeded?UiText.T("下次启动使用：")+BoxPreferences.GamesPath(saved):UiText.T("修改位置后，下次启动生效；旧游戏文件保留。"),
			22,100,width-44,34,9,Muted,false)));
		var editPath=ButtonAt(UiText.T("修改游戏地址"),22,138,170,delegate{ ShowPreferences(); },true);
                // Editing is blocked while busy or while a "Game" process is running.
                editPath.Enabled=!busy&&!ElviDex.Runtime.ProcessInstance.Running("Game");path.Controls.Add(editPath);
		var boxAnnouncement=Card(PageInset,229,width,82,false);content.Controls.Add(boxAnnouncement);
		boxAnnouncement.Controls.Add(LabelAt(UiText.T("公告"),22,24,210,35,15,Navy,true));
		var noticeButton=ButtonAt(UiText.T("查看公告"),width-192,22,170,async delegate{ await Announcements(); },false);noticeButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;boxAnnouncement.Controls.Add(noticeButton);
		fitPage=FitWidePage;
	}

	private void ShowCardLogin(){
		using(var login=new CardLoginForm(deviceId)){
			// A cancelled dialog or an empty result changes nothing.
			if(login.ShowDialog(this)!=DialogResult.OK||login.Result==null)return;
			// A gift-test login is refused while a live connection or game is running; otherwise
			// the collector is disposed and the window switches to the live page in gift-test
			// mode.
			if(login.Result.giftTest){
				if(collector!=null&&collector.Running||ElviDex.Runtime.ProcessInstance.Running("Game")){MessageBox.Show(this,"请先关闭当前直播连接和游戏，再进入礼物测试。","ObdaRex");return;}
				if(collector!=null){collector.Dispose();collector=null;}accountGeneration++;ResetIdentitySwitch();
				giftTestSession=login.Result;giftTestConnected=true;page="live";Render();ShowGiftTestWindow();return;
			}
			// The generation counter is bumped and game sessions cleared before the new account,
			// identity and token are stored.
			accountGeneration++;ResetIdentitySwitch();ClearDisabledGameClose();gameSessions.Clear();account=login.Result.account;identity=login.Result.identity;api.SessionToken=login.Result.token;accountMessage="";notice=UiText.T("卡号登录成功，后台可查看账号在线状态。");
			// If saving the session fails, login still succeeds for this run and only the notice
			// changes.
			try{SessionStore.Save(api.SessionToken,account.card_number,identity,login.Result.credentialVersion);}
			catch{notice=UiText.T("登录成功；本机会话保存失败，下次启动需要重新登录。");}
			Render();
		}
	}
	/// <summary>
	/// Compares unsigned decimal strings by value without parsing, so any length works. Null counts
	/// as "0" and leading zeros are dropped; a longer string is larger, equal lengths compare
	/// ordinally. E.g. "0042" vs "100" becomes "42" vs "100", so the result is negative.
	/// </summary>
	private static int CompareWalletRevision(string left,string right){left=(left??"0").TrimStart('0');right=(right??"0").TrimStart('0');return left.Length!=right.Length?left.Length.CompareTo(right.Length):string.CompareOrdinal(left,right);}

    /// <summary>
    /// The collector exists only while connected, so only it is null-checked before disposal.
    /// </summary>
    private void OnMainFormClosed(object sender, FormClosedEventArgs e){if(collector!=null)collector.Dispose();gameProcessWatch.Dispose();heartbeat.Dispose();api.Dispose();}
}
}
