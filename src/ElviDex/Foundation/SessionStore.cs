using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ElviDex.Foundation;

/// <summary>The saved card login, and an identity switch sent but not yet resolved.</summary>
sealed class SessionContext {
  public IdentitySwitchRequest pendingSwitch; public string token, card, uid, tiktokId, bindingId; public int bindingRevision, credentialVersion;
}

/// <summary>
/// Keeps the card session under the data root, protected for the current user, so that the next
/// start restores it. Writes go through a temporary file, so a crash leaves the old or the new one.
/// </summary>
static class SessionStore {
  static readonly byte[] Entropy = Encoding.UTF8.GetBytes("elvidex-session-v1");
  static string FilePath { get { return Path.Combine(DalriVan.Storage.Root, "session.protected"); } }

  internal static SessionContext Context { get { return Read<SessionContext>(FilePath, Entropy); } }

  /// <summary>A value kept as JSON protected for the current user; null when missing or unreadable.</summary>
  internal static T Read<T>(string path, byte[] entropy) where T : class {
    try {
      if (!File.Exists(path)) return null;
      return new JavaScriptSerializer().Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser)));
    } catch (CryptographicException) { return null; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
  }

  internal static byte[] Protect(object value, byte[] entropy) {
    return ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)), entropy, DataProtectionScope.CurrentUser);
  }

  internal static string Load() { var context = Context; return context == null ? null : context.token; }

  /// <summary>A null token clears the saved login; any other value replaces it and ends a pending switch.</summary>
  internal static void Save(string token, string card, PlatformIdentity identity, int credentialVersion) {
    if (string.IsNullOrEmpty(token)) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
    Write(new SessionContext { token = token, card = card, uid = identity?.uid, tiktokId = identity?.tiktokId, bindingId = identity?.bindingId,
      bindingRevision = identity == null ? 0 : identity.bindingRevision, credentialVersion = credentialVersion });
  }

  /// <summary>Records the switch before it is sent, so that a restart reconciles it; null forgets it.</summary>
  internal static void SavePendingSwitch(IdentitySwitchRequest request) {
    var context = Context;
    if (context == null) return;
    context.pendingSwitch = request;
    Write(context);
  }

  static void Write(SessionContext context) {
    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
    var bytes = Protect(context, Entropy);
    var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.WriteAllBytes(temporary, bytes);
      if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null); else File.Move(temporary, FilePath);
    } finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }
}

/// <summary>A remembered card password; generation changes with every write.</summary>
sealed class SavedCredential { public string card, password, accountId, tiktokId, generation; public bool remembered; }

/// <summary>
/// The password remembered at card login (one card at a time), used only for the silent
/// re-login when the service drops the session.
/// </summary>
sealed class CredentialStore {
  static readonly byte[] Entropy = Encoding.UTF8.GetBytes("elvidex-credential-v1");
  readonly string path;
  internal CredentialStore(string root) { path = Path.Combine(root, "credential.protected"); }

  SavedCredential Load() { return SessionStore.Read<SavedCredential>(path, Entropy); }

  internal SavedCredential Read(string card) { var saved = Load(); return saved != null && saved.card == card ? saved : null; }

  internal void Remember(string card, string password, string accountId, string tiktokId) {
    Write(new SavedCredential { card = card, password = password, accountId = accountId, tiktokId = tiktokId, remembered = true, generation = Guid.NewGuid().ToString("N") });
  }

  internal void Forget() { if (File.Exists(path)) File.Delete(path); }

  /// <summary>False when the saved password belongs to another card or account; it is then left as is.</summary>
  internal bool UpdateTikTokId(string accountId, string card, string tiktokId) {
    var saved = Load();
    if (saved == null) return true;
    if (saved.card != card || saved.accountId != accountId) return false;
    if (saved.tiktokId != tiktokId) { saved.tiktokId = tiktokId; Write(saved); }
    return true;
  }

  void Write(SavedCredential value) {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllBytes(path, SessionStore.Protect(value, Entropy));
  }
}
