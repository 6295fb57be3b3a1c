using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElviDex.Foundation;

/// <summary>
/// Plain fields with a public parameterless constructor so JavaScriptSerializer can round-trip the
/// record.
/// </summary>
sealed class RechargeIntent {
  public string operationId, channel, amount, offerId; public int offerRevision; public long configRevision;
  public RechargeIntent() { }
}

sealed class RechargeIntentStore {
  readonly string path; readonly byte[] entropy;
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  /// <summary>
  /// Throws on a non-GUID owner or an unlisted purpose, so the file name and entropy only ever come
  /// from these two checked parts.
  /// </summary>
  internal RechargeIntentStore(string root, string owner, string purpose = "recharge") {
    var ownerId = Guid.Parse(owner).ToString("N");
    if (!Regex.IsMatch(purpose, "^(recharge|subscription-[0-9a-fA-F-]{36})$")) throw new ArgumentException();
    path = Path.Combine(root, purpose + "-" + ownerId + ".protected");
    // Entropy binds the ciphertext to purpose and owner; a file copied to another owner's name
    // fails to unprotect.
    entropy = Encoding.UTF8.GetBytes((purpose == "recharge" ? "recharge-v1" : purpose) + ":" + ownerId);
  }
  internal RechargeIntent Load() {
    if (!File.Exists(path)) return null;
    var value = json.Deserialize<RechargeIntent>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser)));
    Guid ignored;
    // A record that decrypts but lacks a GUID operation, positive integer amount, known channel or
    // revision of at least 1 is rejected rather than acted on.
    if (value == null || !Guid.TryParse(value.operationId, out ignored) || !Regex.IsMatch(value.amount ?? "", "^[1-9][0-9]{0,29}$") || new[] { "alipay", "wechat", "binance" }.Contains(value.channel) == false || value.configRevision < 1) throw new InvalidDataException(UiText.T("待查询充值记录不完整，请先核对原订单"));
    return value;
  }
  internal void Save(RechargeIntent value) {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // Writing to a unique temporary file and then replacing means a crash leaves either the old
    // record or the new one, never a half-written file.
    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(value)), entropy, DataProtectionScope.CurrentUser);
      using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
      }
      if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    } finally {
      // Runs after a failed write or move too, so stray temporaries are removed.
      if (File.Exists(temporary)) File.Delete(temporary);
    }
  }
  internal void Clear() { if (File.Exists(path)) File.Delete(path); }
}
