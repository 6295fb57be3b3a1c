/*
 * Opens, resumes or closes a server game session for one account, binding revision and game. A
 * local receipt file holds a client-chosen GUID, so a create request that was interrupted is
 * retried with the same key. A separate DPAPI-protected ledger keeps one pending game-program exit
 * per endpoint. Remember stores that exit, and ReportExited later sends the close with its proof
 * and deletes the ledger once the server confirms it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ElviDex.Foundation
{
	/// <summary>Opens or repairs the durable room session and closes exceptions.</summary>
	internal static class GameSessionRecovery
	{
		/// <param name="created">Invoked after a fresh play-purpose scene exists and before first use.</param>
		internal static async Task<GameSession> Open(
			ClientApi api,
			string root,
			CardAccount account,
			PlatformIdentity identity,
			string gameId,
			string liveId,
			Action<GameSession> created = null)
		{
			var sessions = await api.Call<List<GameSession>>("client/game-sessions");
			if (account == null || identity == null || identity.bindingRevision < 1)
				throw new InvalidOperationException("请重新核对卡号和主播绑定");
			// Both ids become 32 hex digits without hyphens, so there is one receipt per account,
			// binding revision and game. A malformed id makes Guid.Parse throw.
			var room = Guid.Parse(account.id).ToString("N") + "-" + Guid.Parse(identity.bindingId).ToString("N") + "-" + identity.bindingRevision;
			var receipt = Path.Combine(root, "game-open-" + room + "-" + gameId + ".txt");
			Guid recorded;
			// A leftover receipt means an earlier create may have reached the server, so the
			// session is looked up directly. A 404 means the create never arrived, and any other
			// error propagates. Once the server knows the session, the receipt is dropped so its
			// key is not sent again.
			if (File.Exists(receipt) && Guid.TryParse(File.ReadAllText(receipt), out recorded))
			{
				if (!sessions.Any(s => s.id == recorded.ToString()))
				{
					try { sessions.Add(await api.Call<GameSession>("client/game-sessions/" + recorded)); }
					catch (ApiError err) { if (err.Status != 404) throw; }
				}
				if (sessions.Any(s => s.id == recorded.ToString())) File.Delete(receipt);
			}
			// An expired open session is closed and then treated as absent, so a new session is
			// created below.
			var active = sessions.FirstOrDefault(s => s.state != "CLOSED");
			if (active != null && active.expired)
			{
				await api.Call<object>("client/game-sessions/" + active.id + "/close", new { });
				active = null;
			}
			if (active != null && active.game_id != gameId)
				throw new InvalidOperationException("请先由原游戏完成对局并关闭场次，再切换游戏");
			if (active == null)
			{
				var key = Guid.Empty;
				// A receipt that survived the lookup above is resent with the same key. A missing
				// or unparsable receipt is replaced by a fresh GUID, written before the request,
				// so a crash after the server creates the session can be reconciled on the next
				// call.
				var reused = File.Exists(receipt) && Guid.TryParse(File.ReadAllText(receipt), out key);
				if (!reused)
				{
					key = Guid.NewGuid();
					Directory.CreateDirectory(root);
					File.WriteAllText(receipt, key.ToString());
				}
				active = await api.Call<GameSession>("client/game-sessions", new { client_session_id = key.ToString(), game_id = gameId, live_session_id = liveId });
				// The callback fires only for a key minted in this call, and only when the
				// returned session's id matches that key.
				if (!reused && active.id == key.ToString() && created != null)
					created(active);
				// Reached only on success; if the create throws, the receipt stays for the next
				// attempt.
				File.Delete(receipt);
			}
			else if (active.live_session_id != liveId)
			{
				await api.Call<object>("client/game-sessions/" + active.id + "/resume",
					new { live_session_id = liveId });
			}
			return active;
		}

		/// <summary>Returns true when the server confirms that the session is closed.</summary>
		internal static async Task<bool> CloseUnlaunched(ClientApi api, GameSession session, string token)
		{
			// Gives up after three seconds. Returns true only when the reply is this same session
			// in state CLOSED.
			using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
			{
				var closed = await api.Call<GameSession>("client/game-sessions/" + session.id + "/close", new { }, true, timeout.Token, token);
				return closed != null && closed.id == session.id && closed.state == "CLOSED";
			}
		}
	}

	/// <summary>What the previous host remembered about one game-program exit.</summary>
	internal sealed class GameProgramExit
	{
		public string sceneId;
		public string launchId;
		public string proof;
		public bool observed;
	}

	/// <summary>Protected per-account ledger until a game program exit is acknowledged.</summary>
	internal sealed class GameProgramExitStore
	{
		private readonly string file;
		private readonly ClientApi api;
		private readonly System.Web.Script.Serialization.JavaScriptSerializer json
			= new System.Web.Script.Serialization.JavaScriptSerializer();

		internal GameProgramExitStore(string root, ClientApi api)
		{
			this.api = api;
			byte[] hash;
			using (var sha = System.Security.Cryptography.SHA256.Create())
				hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(api.Endpoint));
			// The first 12 bytes of the endpoint's SHA-256 give a 24-hex-digit file name, so each
			// endpoint has its own ledger.
			file = Path.Combine(root, "game-program-" + BitConverter.ToString(hash, 0, 12).Replace("-", "") + ".bin");
		}

		private GameProgramExit Read()
		{
			if (!File.Exists(file)) return null;
			return json.Deserialize<GameProgramExit>(System.Text.Encoding.UTF8.GetString(
				System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(file), null,
					System.Security.Cryptography.DataProtectionScope.CurrentUser)));
		}

		private void Save(GameProgramExit entry)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// Writes to a temporary file and then swaps it in, so a failed write leaves the old
			// ledger intact; the finally block removes any stray temp file.
			var temp = file + ".tmp";
			try
			{
				File.WriteAllBytes(temp, System.Security.Cryptography.ProtectedData.Protect(
					System.Text.Encoding.UTF8.GetBytes(json.Serialize(entry)), null,
					System.Security.Cryptography.DataProtectionScope.CurrentUser));
				if (File.Exists(file)) File.Replace(temp, file, null);
				else File.Move(temp, file);
			}
			finally { if (File.Exists(temp)) File.Delete(temp); }
		}

		internal void Remember(string sceneId, string launchId, string proof)
		{
			if (string.IsNullOrEmpty(proof))
				throw new InvalidOperationException("游戏服务未返回本次启动凭据。");
			// Only one exit can be pending at a time: ReportExited must clear the previous one
			// first.
			if (File.Exists(file))
				throw new InvalidOperationException("上一次游戏退出记录尚未同步。");
			Save(new GameProgramExit { sceneId = sceneId, launchId = launchId, proof = proof });
		}

		/// <summary>Confirms and removes a leftover result only after the start receipt is observed.</summary>
		internal async Task<GameSession> ReportExited()
		{
			var exit = Read();
			if (exit == null) return null;
			var receipt = GameHost.StartReceiptPath(Path.GetDirectoryName(file), exit.launchId);
			var canFinish = exit.observed || File.Exists(receipt);
			// Without a start receipt the launch is treated as never started, and the record is
			// discarded.
			if (!canFinish) { File.Delete(file); return null; }
			// The observed flag is saved before the network call, so a retry can still finish
			// after the receipt has been deleted.
			if (!exit.observed) { exit.observed = true; Save(exit); }
			var closed = await api.Call<GameSession>("client/game-sessions/" + exit.sceneId + "/close",
				new { launch_id = exit.launchId, proof = exit.proof }, false);
			// Any other reply throws and leaves both files in place for a later retry.
			if (closed == null || closed.id != exit.sceneId
				|| (closed.state != "CLOSED" && !closed.superseded))
				throw new InvalidDataException("游戏退出记录尚未确认。");
			File.Delete(receipt);
			File.Delete(file);
			return closed;
		}
	}
}
