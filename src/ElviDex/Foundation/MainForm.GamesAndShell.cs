/*
 * Builds the main window's shell and its game center page, and links game scenes, installs and
 * game-process exits to one notice line. The constructor prepares storage, a saved device id, the
 * session token and the cached catalog; BuildShell then lays out the sidebar, header, footer and
 * the scrolling content panel that Render fills. Games stacks recovery cards and one card per
 * catalog game, and each game card lays itself out again through a fit closure whenever it
 * resizes. Shared fields such as busy, connected, notice, installingGameId and
 * gameInstallCancellation decide which buttons are enabled. Exit reports go through programExits
 * and may end by setting notice and calling Render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElviDex.Foundation {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// A non-null report from programExits counts as recovered. If that report is for the game
        /// being installed and its install has not been cancelled yet, CancelGameInstall writes its
        /// own notice; any other report shows the early-exit notice. RetryGameExit runs in every
        /// case, so a second report can follow the first. The return value tells only whether the
        /// first call found an exit.
        /// </summary>
        private async Task<bool> ReportGameExit() {
            var result = await programExits.ReportExited();
            var recovered = result != null;
            if (recovered && result.game_id == installingGameId &&
                gameInstallCancellation != null && !gameInstallCancellation.IsCancellationRequested) {
                CancelGameInstall();
            } else if (recovered) {
                notice = "游戏提前退出，已停止继续加款。";
                Render();
            }
            await RetryGameExit();
            return recovered;
        }

        /// <summary>
        /// gameProcessWatch calls this every 2000 ms. The timer does not wait for the returned
        /// task, so a slow check can still be running when the next tick starts.
        /// </summary>
        private async Task ObserveGameProcess() {
            // The watch acts on the game's running-to-stopped flip, so an exit is reported once,
            // after the game stops.
            await CheckGameExitFallback();
        }

        /// <summary>
        /// This returns without touching the notice when the game process is running or when there
        /// is no outcome. A CLOSED outcome also drops the scene from local state through
        /// ForgetGameScene before the notice text is chosen.
        /// </summary>
        private async Task RetryGameExit() {
            // Nothing is reported while a game runs or a launch holds the game instance.
            if (ElviDex.Runtime.ProcessInstance.Running("Game")) return;
            var outcome = await programExits.ReportExited();
            if (outcome == null) return;
            if (outcome.state == "CLOSED") ForgetGameScene(outcome.id);
            // The "stopped further charges" wording is used only when the scene closed; otherwise
            // the notice says the scene is still closing.
            var key = outcome.state == "CLOSED" || outcome.superseded ? "游戏提前退出，已停止继续加款。" :
                "游戏窗口已关闭，课时已保存；场次仍在关闭中。";
            notice = UiText.T(key);
            Render();
        }


        /// <summary>
        /// canOperate is false while busy, during an identity switch or an uncertain identity, or
        /// while the game runs, and it gates every close and launch button built here. Setting
        /// fitPage to FitWidePage makes a resize of content widen every top-level card to
        /// PageWidth.
        /// </summary>
        private void Games() {
            Heading(UiText.T("游戏中心"));
            var width = PageWidth;
            fitPage = FitWidePage;
            var running = ElviDex.Runtime.ProcessInstance.Running("Game");
            var canOperate = !busy && !identitySwitching && !identityUncertain && !running;
            gameNoticeLabel = LabelAt("", PageInset, 15, width, 38, 9, Muted, false);
            content.Controls.Add(gameNoticeLabel);
            RefreshGameNotice();
            // The first card sits at 20, or at 20 + GameNoticeSpace when the notice has text.
            // RefreshGameNotice shifts the cards by the same amount when the notice later appears
            // or goes away.
            var y = 20 + (gameNoticeLabel.Text.Length == 0 ? 0 : GameNoticeSpace);
            // Only scenes that are not CLOSED and whose game_id matches no catalog game get a
            // recovery card here. Scenes of listed games show on their own game cards.
            foreach (var scene in gameSessions.Where(s => s.state != "CLOSED" &&
                !games.Any(g => g.id == s.game_id))) {
                var recoveryCard = Card(PageInset, y, width, 72);
                content.Controls.Add(recoveryCard);
                y += 72 + CardGap;
                recoveryCard.Controls.Add(Stretch(LabelAt(
                    UiText.T("旧场待收尾") + " · " + scene.game_id + " · " +
                    scene.id.Substring(0, 8), 22, 18, width - 216, 36, 10, Navy)));
                var closeButton = ButtonAt(UiText.T("关闭场次"), width - 168, 17, 145,
                    async delegate {
                        // CloseGameScene sets and clears busy itself; the exit report and the
                        // refresh follow it.
                        await CloseGameScene(scene);
                        await ReportGameExit();
                        await RefreshData(false);
                    }, false);
                // The right anchor keeps the button at the card's right edge when FitWidePage
                // widens the card.
                closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                closeButton.Enabled = canOperate;
                recoveryCard.Controls.Add(closeButton);
            }
            // Recovery cards have already been added, so they stay above this empty-catalog card.
            if (games.Count == 0) {
                var empty = Card(PageInset, y, width, 102);
                empty.Controls.Add(Stretch(LabelAt(UiText.T("暂无游戏资料，请在后台添加后刷新。"),
                    22, 34, width - 44, 36, 13, Navy)));
                content.Controls.Add(empty);
                return;
            }
            // Games without a material or without a document sort with key 0. OrderBy is stable,
            // so equal keys keep the catalog order.
            foreach (var registered in games.OrderBy(game => {
                var value = materials.Get(game.id);
                return value != null && value.document != null ? value.document.sortOrder : 0;
            })) {
                var card = CreateGameCard(registered, y, width, canOperate);
                content.Controls.Add(card);
                y += card.Height + CardGap;
            }
        }

        /// <summary>
        /// Only an ACTIVE or CLOSING scene counts as this game's session. Bundled guide materials
        /// are used only when GameGuideAssets has them and the stored material is missing or at
        /// revision 0.
        /// </summary>
        private Panel CreateGameCard(GameRecord game, int top, int width, bool canOperate) {
            var material = materials.Get(game.id);
            var document = material == null ? null : material.document;
            var session = gameSessions.FirstOrDefault(s => s.game_id == game.id &&
                (s.state == "ACTIVE" || s.state == "CLOSING"));
            var timeGame = game.billing_kind == "time";
            var atomic = game.adapter == "atom_v2";
            var probe = game.adapter == "foundation_probe";
            var useBundledMaterials = GameGuideAssets.Available(game.id) &&
                (material == null || material.revision == 0);
            var preview = document == null ? null : materials.Image(document.coverHash);
            // A cover exists only when there is a preview image or bundled materials. Without one,
            // the details panel takes the whole card.
            var cover = preview != null || useBundledMaterials ? new GameCover(preview, useBundledMaterials) {
                AccessibleName = game.name
            } : null;
            var details = new Panel { BackColor = Color.White };
            details.Controls.Add(LabelAt(game.summary, 0, 34, 1, 35, 9, DesktopTheme.GoldText, true));
            // && binds tighter than ||, so the icon is skipped when there is no document, or when
            // a preview exists and the icon hash equals the cover hash. This keeps the same image
            // from showing twice.
            var icon = document == null || preview != null && document.iconHash == document.coverHash
                ? null : materials.Image(document.iconHash);
            if (icon != null) {
                var iconBox = new PictureBox { Image = icon, SizeMode = PictureBoxSizeMode.Zoom,
                    Bounds = new Rectangle(0, 80, 30, 30) };
                iconBox.Disposed += delegate { iconBox.Image = null; };
                details.Controls.Add(iconBox);
            }
            details.Controls.Add(LabelAt(game.name, icon == null ? 0 : 40, 70, 1, 52, 22, Navy, true));
            // Only "time" and "diamond" billing kinds have a caption; any other value shows the
            // not-yet-set caption.
            var price = timeGame ? "按时间授权" :
                game.billing_kind == "diamond" ? "钻石收费" : "待设置";
            details.Controls.Add(LabelAt(UiText.T("收费类型：") + UiText.T(price), 0, 129, 1, 24, 9, Navy, true));
            // Only atom_v2 games read the local install state. It loads in the background and the
            // label text changes when it returns.
            if (atomic) {
                var status = LabelAt(UiText.T("正在检查已安装游戏"), 0, 154, 1, 24, 9, Muted);
                details.Controls.Add(status);
                ReadLocalInstallStatus(game.id, status);
            } else {
                details.Controls.Add(LabelAt(UiText.T(probe ? "本地测试程序 · 不收费" : "游戏接口尚未配置"), 0, 154, 1, 24, 9, Muted));
            }
            // The action row starts at 198 and moves down 26 when a session line is shown at 179.
            var y = 198;
            if (session != null) {
                var state = session.state == "ACTIVE" ? "已连接游戏服务" : "等待服务确认";
                details.Controls.Add(LabelAt(UiText.T("场次：") + session.id.Substring(0, 8) + " · " +
                    UiText.T(state), 0, 179, 1, 24, 8, Muted));
                y += 26;
            }
            // In install mode the primary button cancels the download instead of launching. This
            // needs a live cancellation source and this game's id in installingGameId.
            var installing = gameInstallCancellation != null && game.id == installingGameId;
            var primary = installing ?
                GameAction("取消下载安装", 0, y, delegate { CancelGameInstall(); }, false) :
                GameAction(probe ? "启动接入测试" : "启动游戏", 0, y, async delegate { await Launch(game); }, true);
            // Launch also needs a connection, no disabledGameCloseToken, and a probe or atom_v2
            // adapter, so games with any other adapter cannot be launched. The cancel button turns
            // off once cancellation has been requested.
            primary.Enabled = installing ? !gameInstallCancellation.IsCancellationRequested :
                canOperate && connected && disabledGameCloseToken == null && (probe || atomic);
            var documents = GameAction("开播文档", primary.Right + 8, y, delegate {
                // The guide viewer opens as a modal dialog and is disposed when it closes.
                using (var viewer = new GameGuideForm(game.name, materials.Get(game.id), materials)) viewer.ShowDialog(this);
            });
            details.Controls.AddRange(new[] { primary, documents });
            var rowWidth = 0;
            // The second row sits 48 px below the first: 37 for the button height plus an 11 px
            // gap. rowWidth tracks that row's right edge, and 0 means the row is empty.
            if (timeGame) {
                var buy = GameAction("购买/续订", 0, y + 37 + 11, async delegate {
                    // The purchase may have changed the balance, so the account is synced after it.
                    await Purchase(game);
                    await SyncAccount(false);
                    if (!closing) Render();
                });
                details.Controls.Add(buy);
                rowWidth = buy.Right;
            }
            if (session != null) {
                var close = GameAction("关闭场次", rowWidth == 0 ? 0 : rowWidth + 8, y + 37 + 11,
                    async delegate { await CloseGameScene(session); });
                close.Enabled = canOperate;
                details.Controls.Add(close);
                rowWidth = close.Right;
            }
            // Example: a time game without a session has y 198 and a second row, so 198 + 37 + 48
            // + 30 = 313. A non-time game without a session gets 198 + 37 + 30 = 265, which is
            // raised to the 296 minimum.
            var expandedHeight = Math.Max(296, y + 37 + (rowWidth > 0 ? 48 : 0) + 30);
            var card = Card(PageInset, top, width, expandedHeight);
            if (cover != null) card.Controls.Add(cover);
            card.Controls.Add(details);
            var actionWidth = Math.Max(documents.Right, rowWidth);
            // This runs at every client-size change. The details height uses the same formula as
            // expandedHeight, while the 296 minimum applies to the details width here.
            Action fit = delegate {
                var cardWidth = card.ClientSize.Width;
                var canvasSize = details.Size = new Size(Math.Max(296, cardWidth - PageInset * 2), y + 37 + (rowWidth > 0 ? 48 : 0) + 30);
                if (cover != null) {
                    // The cover is fixed at 236 × 296 and ends 30 px from the card's right edge
                    // (cardWidth - 266 + 236).
                    cover.Bounds = new Rectangle(cardWidth - 266, 24, 236, 296);
                    details.Location = new Point(24,
                        cover.ImageVisible ? 24 : Math.Max(24, card.ClientSize.Height - canvasSize.Height - 24));
                    details.Anchor = cover.ImageVisible ? (AnchorStyles.Top | AnchorStyles.Right) :
                        (AnchorStyles.Left | AnchorStyles.Right);
                    details.Width = cover.ImageVisible ? Math.Max(296, cover.Left - 50) : cardWidth - 48;
                    // When the cover has neither a visible image nor bundled materials, the
                    // details panel paints its own gradient backdrop with two arcs. The drawing is
                    // placed from the card's current width.
                    if (cover.ImageVisible || cover.UsesBundledMaterials) details.BackColor = Color.Transparent;
                    else details.Paint += delegate (object sender, PaintEventArgs paint) {
                        using (var fill = new LinearGradientBrush(new Point(Math.Max(24, card.ClientSize.Width - 480), 24),
                                new Point(card.ClientSize.Width, 330), Color.FromArgb(43, 45, 44), Color.FromArgb(68, 49, 38)))
                        using (var line = new Pen(Color.FromArgb(48, 255, 255, 255))) {
                            paint.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                            paint.Graphics.FillPath(fill, DesktopTheme.Rounded(new Rectangle(
                                Math.Max(24, card.ClientSize.Width - 480), 24,
                                card.ClientSize.Width - 24, 330), DesktopTheme.SmallRadius));
                            paint.Graphics.DrawArc(line, card.ClientSize.Width - 260, 52, 180, 180, 88, 155);
                            paint.Graphics.DrawArc(line, card.ClientSize.Width - 330, 155, 250, 160, -22, 150);
                        }
                    };
                } else {
                    details.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    details.Location = new Point(24, Math.Max(24, card.ClientSize.Height - canvasSize.Height - 24));
                    details.Width = cardWidth - PageInset * 2; details.BackColor = Color.Transparent;
                }
                // The labels are made 1 wide; they take the width the details panel has.
                foreach (var label in details.Controls.OfType<Label>()) label.Width = Math.Max(1, details.Width - label.Left);
            };
            // The first call lays the card out now; the handler repeats the layout whenever the
            // card changes size.
            card.ClientSizeChanged += delegate { fit(); };
            fit();
            return card;
        }

        /// <summary>
        /// The stored version is read on a worker thread, and the code resumes on the UI thread.
        /// Because the page may have been rebuilt meanwhile, the form and the label are checked for
        /// disposal before the label is written. A null Current or a null version shows the
        /// not-installed text.
        /// </summary>
        private async void ReadLocalInstallStatus(string gameId, Label label) {
            var version = await Task.Run(() => DalriVan.Storage.Current(new DalriVan.Game { id = gameId })?.version);
            if (IsDisposed || label.IsDisposed) return;
            label.Text = UiText.T(version == null ? "未安装，点启动后再加课时下载"
                : "已安装 " + version + " · 可启动或更新");
            label.ForeColor = Navy;
        }

        /// <summary>
        /// The width is at least 108 and grows to the measured text plus 28 px. Unlike ButtonAt,
        /// primary is false by default here.
        /// </summary>
        private Button GameAction(string caption, int x, int y, EventHandler click, bool primary = false) {
            var result = ButtonAt(UiText.T(caption), x, y, 108, click, primary);
            result.Font = Font;
            result.Width = Math.Max(result.Width,
                TextRenderer.MeasureText(result.Text, result.Font).Width + 28);
            return result;
        }

        /// <summary>
        /// While the game runs without a connection, a disconnect message takes the place of
        /// notice. The text turns red whenever the form is disconnected.
        /// </summary>
        private void RefreshGameNotice() {
            if (gameNoticeLabel == null || gameNoticeLabel.IsDisposed) return;
            var running = ElviDex.Runtime.ProcessInstance.Running("Game");
            var value = running && !connected ? "游戏运行中，服务连接断开。" : notice;
            // Telling every ordinary user that the catalogue was refreshed is
            // noise. Warnings and action-specific results remain visible.
            if (value == DirectorySyncedNotice) value = "";
            var visible = !string.IsNullOrEmpty(value);
            // The shift happens only when visibility changes compared with the label's current
            // text. Each other content control then moves by GameNoticeSpace, which keeps the
            // layout in step with the offset Games applied.
            if (visible != gameNoticeLabel.Text.Length > 0) {
                var delta = visible ? GameNoticeSpace : -GameNoticeSpace;
                foreach (Control control in content.Controls) {
                    if (!ReferenceEquals(control, gameNoticeLabel)) control.Top += delta;
                }
            }
            UpdateText(gameNoticeLabel, UiText.T(value));
            gameNoticeLabel.Visible = visible;
            gameNoticeLabel.ForeColor = connected ? Muted : Color.FromArgb(220, 38, 38);
        }

        /// <summary>
        /// A second call, or a call with no install running, does nothing. Cancel runs its
        /// registered callbacks synchronously; if they replace or clear gameInstallCancellation,
        /// Render is skipped here.
        /// </summary>
        private void CancelGameInstall() {
            var source = gameInstallCancellation;
            if (source == null || source.IsCancellationRequested) return;
            notice = UiText.T("正在取消下载安装…");
            source.Cancel();
            if (ReferenceEquals(gameInstallCancellation, source)) Render();
        }


        private void Go(string target) { page = target; Render(); }

        /// <summary>
        /// This is the content width minus an inset on both sides, never below 1. With PageInset
        /// 30, a 1000 px client area gives 940.
        /// </summary>
        private int PageWidth {
            get { return Math.Max(1, content.ClientSize.Width - PageInset * 2); }
        }

        /// <summary>
        /// The storage root is created first, because the device-id file and programExits both live
        /// under it. A missing or unparsable device-id file is replaced with a new Guid. Both
        /// timers are created here but not started; Init runs once the form is first shown.
        /// </summary>
        internal MainForm() {
            Directory.CreateDirectory(DalriVan.Storage.Root);
            api = new ClientApi(); materials = new GameMaterialStore(); updateClock = System.Diagnostics.Stopwatch.StartNew();
            nav = new Dictionary<string, Button>(); heartbeat = new System.Windows.Forms.Timer { Interval = 15000 };
            gameProcessWatch = new System.Windows.Forms.Timer { Interval = 2000 };
            page = "home"; gameSessions = new List<GameSession>(); startupRecoveryPending = true;
            programExits = new GameProgramExitStore(DalriVan.Storage.Root, api);
            var idPath = Path.Combine(DalriVan.Storage.Root, "device-id.txt");
            Guid current;
            if (!File.Exists(idPath) || !Guid.TryParse(File.ReadAllText(idPath), out current)) {
                current = Guid.NewGuid(); File.WriteAllText(idPath, current.ToString());
            }
            deviceId = current.ToString();
            api.SessionToken = SessionStore.Load();
            games = materials.Catalog();
            // A switch saved before a restart is resumed. identityUncertain then keeps canOperate
            // false until the switch is settled.
            if (SessionStore.Context != null && SessionStore.Context.pendingSwitch != null) {
                pendingIdentitySwitch = SessionStore.Context.pendingSwitch;
                pendingSwitchToken = api.SessionToken;
                identityUncertain = true;
            }
            Text = "FsF";
            Icon = DesktopBrand.WindowIcon;
            ClientSize = new Size(1180, 760); MinimumSize = new Size(980, 690);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Canvas;
            AutoScaleMode = AutoScaleMode.Dpi; DoubleBuffered = true;
            BuildShell();
            ApplyLanguage(this);
            Shown += delegate { Init(); };
            heartbeat.Tick += async delegate { await HeartbeatTick(); };
            gameProcessWatch.Tick += async delegate { await ObserveGameProcess(); };
            FormClosing += MainForm_FormClosing;
            // collector may never have been set, so it is disposed only when present. The timers
            // and the api are disposed here when the form closes.
            FormClosed += delegate { if (collector != null) collector.Dispose(); gameProcessWatch.Dispose();
                heartbeat.Dispose(); api.Dispose(); };
        }

        /// <summary>
        /// The frame needs a window handle, so it is applied here and again when system colors
        /// change, if a handle exists by then.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            DesktopTheme.ApplyWindowFrame(Handle);
        }

        protected override void OnSystemColorsChanged(EventArgs e) {
            base.OnSystemColorsChanged(e);
            if (IsHandleCreated) DesktopTheme.ApplyWindowFrame(Handle);
        }

        /// <summary>
        /// AutoEllipsis cuts long text with an ellipsis. UseMnemonic false shows '&amp;' literally
        /// instead of making it an access key.
        /// </summary>
        private Label LabelAt(string text, int x, int y, int w, int h, float size, Color color, bool bold = false) {
            var font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            var label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h),
                Font = font, ForeColor = color,
                AutoEllipsis = true, UseMnemonic = false };
            // Each label owns its font, so it is freed with the label when the page is rebuilt.
            label.Disposed += delegate { font.Dispose(); };
            return label;
        }

        /// <summary>
        /// Buttons are always 37 px high, which the row spacing in CreateGameCard depends on.
        /// </summary>
        private Button ButtonAt(string text, int x, int y, int w, EventHandler click, bool primary = true) {
            var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 37) };
            DesktopTheme.StyleButton(button, primary);
            if (click != null) button.Click += click;
            return button;
        }

        private Panel Card(int x, int y, int w, int h, bool branded = false) {
            return new DesktopCard(branded) {
                Location = new Point(x, y), Size = new Size(w, h)
            };
        }

        /// <summary>
        /// Layout is suspended while every top-level control is resized, then performed once, so
        /// nothing lays out again for each control.
        /// </summary>
        private void FitWidePage() {
            var width = PageWidth;
            content.SuspendLayout();
            try {
                foreach (Control control in content.Controls) control.Width = width;
            } finally {
                content.ResumeLayout();
            }
            content.PerformLayout();
        }

        private static Control Stretch(Control control) {
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            return control;
        }

        /// <summary>
        /// Docked controls are added, then brought to front in order, so the Fill panels take only
        /// the space the edge panels leave.
        /// </summary>
        private void BuildShell() {
            sidebar = new Panel { Dock = DockStyle.Left, Width = 168, BackColor = DesktopTheme.Sidebar };
            Controls.Add(sidebar);
            sidebar.Controls.Add(DesktopBrand.LogoAt(16, 18, 44));
            sidebar.Controls.Add(LabelAt("FsF", 70, 21, 85, 28, 16, Color.White, true));
            sidebar.Controls.Add(LabelAt(Application.ProductVersion, 72, 50, 80, 18,
                8, DesktopTheme.SidebarText));
            var items = new[] { new { Page = "home", Caption = "首页", Icon = "\uE80f" },
                new { Page = "games", Caption = "游戏中心", Icon = "\uE7fc" },
                new { Page = "live", Caption = "直播连接", Icon = "\uE714" },
                new { Page = "settings", Caption = "设置", Icon = "\uE713" },
                new { Page = "notices", Caption = "服务公告", Icon = "\uE789" },
                new { Page = "comments", Caption = "公开申诉 / 投诉", Icon = "\uE8bd" } };
            for (var index = 0; index < items.Length; index++) {
                var entry = items[index];
                // Buttons are placed 50 px apart and are 42 px high, which leaves an 8 px gap. The
                // notices and comments entries open through their own handlers instead of
                // switching the page.
                var b = ButtonAt(UiText.T(entry.Caption), 11, 93 + index * 50, 146,
                    delegate (object sender, EventArgs e) { if (entry.Page == "notices") ShowNoticesClicked(sender, e); else if (entry.Page == "comments") ShowCommentsClicked(sender, e); else Go(entry.Page); });
                // The untranslated caption is kept in Tag next to the translated Text.
                b.Tag = entry.Caption;
                b.Height = 42; b.TextAlign = ContentAlignment.MiddleLeft;
                b.Padding = new Padding(10, 0, 2, 0);
                b.Font = new Font(Font.FontFamily, 9.5F, FontStyle.Bold);
                b.FlatAppearance.MouseOverBackColor = DesktopTheme.SidebarSelected;
                b.FlatAppearance.MouseDownBackColor = DesktopTheme.SidebarSelected;
                DesktopTheme.AddNavigationIcon(b, entry.Icon);
                sidebar.Controls.Add(b); nav[entry.Page] = b;
            }
            // FitSidebar measures the nav buttons, so it must run after they are added; Max would
            // throw on an empty nav.
            FitSidebar();
            var main = new Panel { Dock = DockStyle.Fill, BackColor = Canvas };
            Controls.Add(main); main.BringToFront();
            header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = DesktopTheme.WindowBar };
            main.Controls.Add(header);
            header.Paint += delegate (object sender, PaintEventArgs e) {
                var y = header.ClientSize.Height - 1;
                using (var border = new Pen(DesktopTheme.Border))
                    e.Graphics.DrawLine(border, 0, y, header.ClientSize.Width, y);
            };
            title = LabelAt(UiText.T("首页"), PageInset, 16, 260, 42, 21, Navy, true);
            title.TextAlign = ContentAlignment.MiddleLeft;
            subtitle = LabelAt("", PageInset, 72, 580, 22, 9, Muted);
            updateNoticeLabel = LabelAt("", PageInset, 72, 580, 22, 9, Muted);
            refresh = ButtonAt(UiText.T("刷新"), 0, 0, 58, async delegate { await RefreshData(false); }, false);
            switchAccountButton = ButtonAt(UiText.T("切换账号"), 0, 0, 86, delegate { RequestIdentitySwitch(); }, false);
            rechargeButton = ButtonAt(UiText.T("钻石充值 / 订单"), 0, 0, 140, async delegate { await OpenRecharge(); });
            loginButton = ButtonAt(UiText.T("卡号登录"), 0, 0, 84, delegate { LogoutButton_Click(loginButton, EventArgs.Empty); }, false);
            languageChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat, Width = 114, BackColor = Canvas,
                ForeColor = Navy, AccessibleName = UiText.T("语言") };
            languageChoice.Items.AddRange(DalriVan.BoxPreferences.LanguageNames);
            // If the current language is not in the list, IndexOf gives -1 and nothing is
            // selected. The handler is attached only afterwards, so this first selection does not
            // call SaveLanguage.
            languageChoice.SelectedIndex = Array.IndexOf(DalriVan.BoxPreferences.Languages,
                DalriVan.BoxPreferences.Current.language);
            languageChoice.SelectedIndexChanged += delegate { SaveLanguage(); };
            header.Controls.AddRange(new Control[] { title, subtitle, updateNoticeLabel, languageChoice,
                refresh, switchAccountButton, loginButton });
            header.Resize += delegate { FitHeader(); };
            subtitle.TextChanged += delegate { FitHeader(); };
            updateNoticeLabel.TextChanged += delegate { FitHeader(); };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 52,
                BackColor = DesktopTheme.WindowBar };
            main.Controls.Add(bottom);
            bottom.Paint += delegate (object sender, PaintEventArgs e) {
                using (var border = new Pen(DesktopTheme.Border))
                    e.Graphics.DrawLine(border, 0, 1, bottom.ClientSize.Width,
                        1);
            };
            footer = LabelAt(UiText.T(footerMessage), PageInset, 16, 560, 22, 8, Muted);
            bottom.Controls.Add(footer);
            balanceLabel = new Label { Dock = DockStyle.Right, Width = 360, TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, PageInset, 0), ForeColor = Accent,
                Font = new Font(Font.FontFamily, 17F, FontStyle.Bold), AutoEllipsis = true };
            bottom.Controls.Add(balanceLabel); balanceLabel.BringToFront();
            // The footer fills the space to the left of the balance label, clamped between 180 and
            // 760 px.
            Action fitFooter = delegate {
                footer.Width = Math.Max(180, Math.Min(760,
                    balanceLabel.Left - PageInset * 2));
            };
            bottom.Resize += delegate { fitFooter(); };
            balanceLabel.TextChanged += delegate { fitFooter(); };
            fitFooter();
            // content is added last and brought to front, so it fills the area between header and
            // bottom. Each resize of content reruns the current page's fitPage.
            content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Canvas };
            main.Controls.Add(content); content.BringToFront();
            content.ClientSizeChanged += delegate { if (fitPage != null) fitPage(); };
            Render();
        }

        /// <summary>
        /// Example: with a widest caption of 100 px, width = Math.Max(146, 156) = 156, and the
        /// sidebar becomes 178 px.
        /// </summary>
        private void FitSidebar() {
            var width = Math.Max(146, nav.Values.Max(button =>
                TextRenderer.MeasureText(button.Text, button.Font).Width) + 56);
            sidebar.Width = width + 22; foreach (var button in nav.Values) button.Width = width;
        }
    }
}
