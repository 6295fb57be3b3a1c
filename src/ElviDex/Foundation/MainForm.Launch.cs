/*
 * Launches games from the main form and reports install status. Launch checks that no game is
 * running, claims the "Game" instance slot, and then either starts a probe or takes a session
 * through activation polling, package preparation, a resume request and process handoff. Refresh
 * checks the install state off the UI thread, and Init starts the watchers, loads data and signals
 * a waiting starter. Form fields such as busy, pendingGameLaunch, gameInstallCancellation and
 * installingGameId share launch state with the rest of the form.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElviDex.Foundation {
	sealed partial class MainForm : Form {

		async void Refresh(Label label, string gameId) {
			var installed = await Task.Run(() => GameStartPath.HasInstalledExecutable(new DalriVan.Game { id = gameId }));
			// The install check runs on a worker thread, so the form may be closing or the label
			// disposed by the time it finishes.
			if (closing || label.IsDisposed) return;
			label.Text = UiText.T("安装状态：") + UiText.T(installed ? "本机已安装" : "本机未安装");
			label.ForeColor = installed ? Success : Muted;
		}

		async Task Launch(GameRecord game) {
			// Overlapping launches are refused here, and every path past this point clears busy in
			// the outer finally.
			if (busy || identitySwitching || identityUncertain || disabledGameCloseToken != null) return;
			busy = true; notice = UiText.T("正在核对身份并准备游戏…"); Render();
			var installCompleted = false;
			var installCancelled = false;
			GameSession openedForPreparation = null;
			string ownerToken = null;
			try {
				try {
					if (ElviDex.Runtime.ProcessInstance.Running("Game"))
						throw new InvalidOperationException(UiText.T("游戏正在运行，请先关闭当前游戏。"));
					await SynchronizeGameExit();
					var appInstance = ElviDex.Runtime.ProcessInstance.TryEnter("Game");
					try {
						// TryEnter yields null when the slot is already held; a non-null handle
						// goes to the launcher and is disposed in the finally below.
						if (appInstance == null) throw new InvalidOperationException(UiText.T("游戏正在运行，请先关闭当前游戏。"));
						await api.Heartbeat(deviceId);
						// The probe path skips the account, live-connection and session checks,
						// and its return also skips the session refresh at the end.
						if (game.adapter == "foundation_probe") {
							var ticket = await api.Call<ProbeTicket>("client/probes",
								new { deviceId, gameId = game.id }, true);
							await Task.Run(() => PtvAdapter.PrepareLocalProbe());
							await PtvAdapter.LaunchProbe(ticket.token, appInstance);
							notice = UiText.T("测试程序已启动。回执不计作真实对局。");
							return;
						}
						if (account == null || identity == null) throw new InvalidOperationException(UiText.T("请先使用卡号、密码和 TikTok ID 登录"));
						if (collector == null || !collector.Running)
							throw new InvalidOperationException(UiText.T("请先在直播连接页面连接已绑定的主播"));
						var launchToken = api.SessionToken;
						var liveId = collector.SessionId;
						ownerToken = launchToken;
						UpdateText(subtitle, Tr("正在验证游戏授权"));
						var s = await GameSessionRecovery.Open(api, DalriVan.Storage.Root, account, identity,
							game.id, liveId, o => openedForPreparation = o);
						// Polls at most 12 times, one second apart, so the session has roughly 12
						// seconds to reach ACTIVE.
						for (var attempt = 0; attempt < 12; attempt++) {
							s = await api.Call<GameSession>("client/game-sessions/" + s.id);
							if (s.state == "ACTIVE") break;
							await Task.Delay(1000);
						}
						if (s.state != "ACTIVE")
							throw new InvalidOperationException(UiText.T("游戏服务尚未确认主播身份。请检查后台投递记录。"));
						using (var preparation = new CancellationTokenSource()) {
							gameInstallCancellation = preparation;
							installingGameId = game.id;
							Render();
							var progress = new Progress<string>(text => {
								// Reports arriving after the token source is replaced or cancelled
								// are dropped, so a stale download cannot overwrite the notice.
								if (!ReferenceEquals(gameInstallCancellation, preparation) || preparation.IsCancellationRequested) return;
								notice = text.StartsWith("下载游戏包 ", StringComparison.Ordinal)
									? Tr("下载游戏包 ") + text.Substring("下载游戏包 ".Length)
									: Tr(text);
								UpdateText(subtitle, notice);
							});
							try {
								await GamePackageAdapter.Prepare(game.id, s.manifest, progress,
									api.Endpoint, api.SessionToken, preparation.Token);
								preparation.Token.ThrowIfCancellationRequested();
								installCompleted = true;
							} catch (OperationCanceledException) {
								// Only a cancel requested through this token source is reported as
								// a cancelled install.
								installCancelled = preparation.IsCancellationRequested;
								throw;
							} finally { gameInstallCancellation = null; installingGameId = null; }
						}
						// Re-checked on every retry: closing the form, a new session token, or a
						// changed or stopped live collector aborts the launch.
						Func<bool> sameLaunchContext = () => !closing && api.SessionToken == launchToken
							&& collector != null && collector.SessionId == liveId && collector.Running;
						var scope = s.id + "/" + liveId;
						// The same session and room reuse one request id across retries and
						// relaunches, while a new scope gets a fresh GUID.
						if (pendingGameLaunchScope != scope || string.IsNullOrEmpty(pendingGameLaunch)) {
							pendingGameLaunchScope = scope;
							pendingGameLaunch = Guid.NewGuid().ToString();
						}
						var launchRequestId = pendingGameLaunch;
						var admissionStarted = Stopwatch.StartNew();
						var networkRetried = false;
						GameSession active = null;
						// GAME_LAUNCH_DRAINING is retried every 300 ms until 16 s have passed.
						// Network errors, cancelled tasks and 5xx responses are retried once; for
						// example, a 503 followed by a 502 rethrows on the second error and keeps
						// the id. Any other error clears the id and rethrows.
						while (sameLaunchContext()) try {
							active = await api.Call<GameSession>("client/game-sessions/" + s.id + "/resume",
								new { roomId = liveId, launchRequestId });
							break;
						} catch (Exception error) {
							var apiError = error as ApiError;
							if (apiError != null && apiError.Code == "GAME_LAUNCH_DRAINING") {
								if (admissionStarted.ElapsedMilliseconds >= 16000) throw;
								UpdateText(subtitle, UiText.T(error.Message));
							} else {
								var transient = error is System.Net.Http.HttpRequestException
									|| error is TaskCanceledException || (apiError != null && apiError.Status >= 500);
								if (!transient) { pendingGameLaunch = null; throw; }
								if (networkRetried) throw;
								networkRetried = true;
							}
							await Task.Delay(300);
						}
						if (!sameLaunchContext()) throw new InvalidOperationException(
							UiText.T("身份或直播连接已变化，请重新核对后启动"));
						// The exit proof is stored before the pending id is cleared, and a null
						// response stores null proof.
						programExits.Remember(s.id, launchRequestId, active == null ? null : active.exitProof);
						pendingGameLaunch = null;
						using (var process = GamePackageAdapter.Launch(game.id, s, api.Endpoint, appInstance, launchRequestId))
							await GameHost.WaitForHandoff(process, appInstance);
						alreadyWatchedGame = true;
						watchedGameRunning = true;
						notice = UiText.T("游戏已启动。每局由游戏服务申请准入并提交结束记录。");
					} finally { if (appInstance != null) appInstance.Dispose(); }
				} catch (Exception ex) {
					notice = installCancelled ? UiText.T("已取消下载安装。")
						: (ex as ApiError)?.Code == "ROUND_UNFINISHED"
							? UiText.T("上一局的结束结果还没确认，请等待游戏服务补报。")
							: UiText.T("启动未完成：") + UiText.T(ex.Message);
				}
				// A session opened but never fully installed is closed with the token captured at
				// launch. Close errors are swallowed and appended to the notice.
				if (!installCompleted && openedForPreparation != null) {
					var closed = false;
					try { closed = await GameSessionRecovery.CloseUnlaunched(api, openedForPreparation, ownerToken); } catch {}
					if (closed) ForgetGameScene(openedForPreparation.id);
					else notice += " " + UiText.T("本次场次尚未确认关闭，请恢复后台连接后核对。");
				}
			} finally {
				busy = false;
				// A close requested during installation is carried out only here, after the launch
				// unwinds.
				if (closeAfterGameInstall) { closeAfterGameInstall = false; Close(); }
				else if (!closing) Render();
			}
			// Errors from the session refresh are ignored.
			if (!closing) try { await ReadGameSessions(); } catch {}
			if (!closing) Render();
		}

		async void Init() {
			var startSignal = Environment.GetEnvironmentVariable("ELVIDEX_START_SIGNAL");
			// The signal must be Local\ElviDexReady- followed by 32 lowercase hex digits. Only
			// then are resources validated, with a failure closing the form, and the event set
			// after data loads.
			var signalled = System.Text.RegularExpressions.Regex.IsMatch(startSignal ?? "",
				"^Local\\\\ElviDexReady-[0-9a-f]{32}$");
			if (signalled) try {
				ValidateReleaseResources();
			} catch {
				Close();
				return;
			}
			gameProcessWatch.Start();
			await RefreshData(false);
			if (closing) return;
			// The heartbeat starts only after the first data load, and not while closing.
			heartbeat.Start();
			if (signalled)
				using (var handshake = EventWaitHandle.OpenExisting(startSignal))
					handshake.Set();
		}
	}
}
