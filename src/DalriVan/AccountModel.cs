/*
 * Holds the account settings, session and account records, helpers that read loosely typed JSON
 * dictionaries, and a file store encrypted per Windows user. AccountConfig.Current loads
 * account.json from the application base directory through Storage.Read on first use, passing a
 * new default instance. The J helpers pull typed values out of parsed objects and fall back to
 * null, zero, false or an empty list instead of throwing. SecureFile serializes with Storage.Json,
 * then protects the bytes with DPAPI under a fixed entropy value; reading reverses both steps.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Globalization;

namespace DalriVan
{
    public class AccountConfig
    {
        static AccountConfig current;
        public static AccountConfig Current
        {
            get
            {
                // The config is cached after the first read, so edits to the file are not seen
                // later. Assigning Current replaces the cache without touching the file.
                if (current == null) current = Storage.Read<AccountConfig>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account.json"), new AccountConfig());
                return current;
            }
            set { current = value; }
        }
        public string supabaseUrl = "";
        public string anonKey = "";
        public string defaultAccess = "vip";
        public int callbackPort = 53682;
        public int offlineHours = 72;
        public bool Enabled
        {
            get { Uri u; return !string.IsNullOrWhiteSpace(anonKey) && Uri.TryCreate(supabaseUrl ?? "", UriKind.Absolute, out u) && u.Scheme == "https"; }
        }
        public string Base { get { return (supabaseUrl ?? "").TrimEnd('/'); } }
        public string CallbackBase { get { return "http://127.0.0.1:" + callbackPort; } }
    }

    public class Session
    {
        public string accessToken;
        public string refreshToken;
        public string userId;
        public string email;
        public string providerAvatar;
        public long expiresAt;
    }

    public class Account
    {
        public string id;
        public string displayName;
        public string avatarUrl;
        public string provider;
        public string email;
        public long dravoliaId;
        public DateTime? vipUntil;
        public bool isVip;
        public string role = "user";
        public string agentCode;
        public string agentName;
        public long agentDravoliaId;
        public decimal usdThbRate = 34.5M;
        public int discountPct = 10;
        public decimal walletThb;
        public bool discountUsed;
        public DateTime? agentUntil;
        public Dictionary<string, DateTime> games = new Dictionary<string, DateTime>();
        public bool banned;
        public DateTime checkedAt;
        public bool Owns(string game)
        {
            DateTime d;
            // False for a null map, a null or unknown game, or an expiry at or before the current
            // UTC time.
            return games != null && game != null && games.TryGetValue(game, out d) && d > DateTime.UtcNow;
        }
        public bool IsAdmin { get { return role == "admin"; } }
        /// <summary>
        /// Admins also count as agents.
        /// </summary>
        public bool IsAgent { get { return role == "agent" || role == "admin"; } }
        /// <summary>
        /// Pads to eight digits, so 42 becomes "00000042". Longer numbers print in full.
        /// </summary>
        public string DravoliaIdText { get { return dravoliaId.ToString("00000000"); } }
    }

    public class Plan
    {
        public string code;
        public string name;
        public string gameId;
        public int days;
        public decimal priceUsd;
        public decimal listPriceUsd;
        public decimal agentPriceUsd;
        public decimal priceThb;
        public decimal agentPriceThb;
        public bool active;
    }

    public static class J
    {
        public static Dictionary<string, object> Obj(string json) { return Storage.Json.Deserialize<Dictionary<string, object>>(json); }
        public static List<Dictionary<string, object>> List(string json)
        {
            // If the JSON is not an array, the result is an empty list. Elements that are not
            // objects are dropped.
            var arr = Storage.Json.DeserializeObject(json) as object[];
            var list = new List<Dictionary<string, object>>();
            if (arr != null) foreach (var o in arr) { var d = o as Dictionary<string, object>; if (d != null) list.Add(d); }
            return list;
        }
        /// <summary>
        /// Converts with the invariant culture, so 1.5 becomes "1.5". A missing key or null value
        /// gives null.
        /// </summary>
        public static string S(Dictionary<string, object> d, string k) { object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
        public static decimal M(Dictionary<string, object> d, string k)
        { string s = S(d, k); decimal v; return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0; }
        public static long L(Dictionary<string, object> d, string k)
        { string s = S(d, k); long v; return long.TryParse(s, out v) ? v : 0; }
        /// <summary>
        /// Only a real boolean true counts. The string "true" gives false.
        /// </summary>
        public static bool B(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
        public static DateTime? T(Dictionary<string, object> d, string k)
        { string s = S(d, k); DateTimeOffset v; return string.IsNullOrEmpty(s) ? (DateTime?)null : (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out v) ? v.UtcDateTime : (DateTime?)null); }
        public static List<Dictionary<string, object>> Arr(Dictionary<string, object> d, string k)
        { var list = new List<Dictionary<string, object>>(); object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return list; var e = v as System.Collections.IEnumerable; if (e == null || v is string) return list; foreach (object o in e) { var x = o as Dictionary<string, object>; if (x != null) list.Add(x); } return list; }
        /// <summary>
        /// Gives null when the value is missing or is not an object.
        /// </summary>
        public static Dictionary<string, object> D(Dictionary<string, object> d, string k) { object v; return (d != null && d.TryGetValue(k, out v)) ? v as Dictionary<string, object> : null; }
    }

    /// <summary>Tiny DPAPI-encrypted file store.</summary>
    public static class SecureFile
    {
        /// <summary>
        /// Save and Read must use the same entropy, otherwise earlier files cannot be unprotected.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalriVan.account.v1");
        public static void Save(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Creates the folder first so that the write does not fail on a missing directory.
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(Storage.Json.Serialize(value)), Entropy, DataProtectionScope.CurrentUser));
        }
        public static T Read<T>(string path) where T : class
        {
            // Any failure gives null: a missing file, data from another user, or corrupt bytes.
            try { return Storage.Json.Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser))); }
            catch { return null; }
        }
        /// <summary>
        /// Errors during deletion are ignored.
        /// </summary>
        public static void Delete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    }

    public class AccountException : Exception
    {
        /// <summary>
        /// Stays 0 when no status is given.
        /// </summary>
        public int Status;
        public AccountException(string message, int status = 0) : base(message) { Status = status; }
    }
}
