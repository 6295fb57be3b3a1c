/*
 * Loads and saves GAME to EARN presets and state as JSON files under Storage.Root, and falls back
 * to a bundled data file in the assets folder for default presets and the gift catalogue. The
 * bundled data and the gift list are read on first use and then kept in static fields. Default
 * presets are deep-copied so that edits never reach the cached bundle. Gift images are looked up
 * by bare file name in the gifts folder and cached. The Str, Bool, Int and Sub accessors read
 * loosely typed dictionary values and fall back to a given default, so callers can read preset and
 * state keys without type checks.
 */
#pragma warning disable CS1591, CS1587, CS0078, CS0162, CS0168, CS0169, CS0219

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Threading;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Linq;
using Size = System.Windows.Size;
using Timer = System.Threading.Timer;
using Button     = System.Windows.Controls.Button;
using Panel      = System.Windows.Controls.Panel;
using TextBox    = System.Windows.Controls.TextBox;
using CheckBox   = System.Windows.Controls.CheckBox;
using ComboBox   = System.Windows.Controls.ComboBox;
using ProgressBar= System.Windows.Controls.ProgressBar;

namespace DalriVan
{
    /// <summary>ข้อมูล+state ของ GAME to EARN — เก็บในไฟล์ presets.json / state.json</summary>
    public static class GteData
    {
        public static string Dir { get { return Path.Combine(Storage.Root, "GameToEarn"); } }
        public static string PresetsFile { get { return Path.Combine(Dir, "presets.json"); } }
        public static string StateFile { get { return Path.Combine(Dir, "state.json"); } }
        public static string AssetsDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"); } }
        public static string GiftsDir
        {
            get
            {
                string inAssets = Path.Combine(AssetsDir, "gifts"); // มาตรฐาน: โฟลเดอร์ของ exe/.dll ไปยัง assets
                if (Directory.Exists(inAssets)) return inAssets;
                string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gifts"); // ย้อนเข้ากันได้กับรุ่นเก่า
                // When neither folder exists, the assets path is still returned. Image then finds
                // no file and yields null.
                return Directory.Exists(beside) ? beside : inAssets;
            }
        }

        private static Dictionary<string, object> bundled;
        private static Dictionary<string, object> Bundled
        {
            get
            {
                // A failed read is cached as an empty dictionary and is not retried. After that,
                // Gifts is empty and LoadPresets has no bundled defaults.
                if (bundled == null)
                    bundled = Storage.Read<Dictionary<string, object>>(Path.Combine(AssetsDir, "gametoearn-data.json"), null)
                              ?? new Dictionary<string, object>();
                return bundled;
            }
        }

        /// <summary>คัดลอกเชิงลึก (JSON round-trip) เพื่อไม่ให้ค่าเริ่มใน bundled ถูกแก้ระหว่างใช้งาน</summary>
        private static List<Dictionary<string, object>> Copy(object o)
        {
            // If serialization fails, this returns null, which LoadPresets treats the same as
            // having no defaults.
            try { return Storage.Json.Deserialize<List<Dictionary<string, object>>>(Storage.Json.Serialize(o)); }
            catch { return null; }
        }

        /// <summary>พรีเซ็ตว่างพร้อมค่าเริ่มต้น</summary>
        public static Dictionary<string, object> NewPreset(string name)
        {
            return new Dictionary<string, object>
            {
                { "name", name },
                { "gift_map", new Dictionary<string, object>() },
                { "follow_enabled", true }, { "follow_seq", "r" }, { "follow_once", true },
                { "like_enabled", true }, { "like_seq", "v" }, { "like_target", 100 }, { "key_delay_ms", 130 },
            };
        }

        public static List<Dictionary<string, object>> LoadPresets()
        {
            var list = Storage.Read<List<Dictionary<string, object>>>(PresetsFile, null);
            // A saved list is used only if it is non-empty. Otherwise the bundled defaults are
            // tried, then a single "Preset 1", so the result always has at least one preset.
            if (list != null && list.Count > 0) return list;
            object val;
            list = Bundled.TryGetValue("defaultPresets", out val) ? Copy(val) : null;
            return (list != null && list.Count > 0) ? list : new List<Dictionary<string, object>> { NewPreset("Preset 1") };
        }

        public static Dictionary<string, object> LoadState()
        {
            // A missing or unreadable state gives a new empty dictionary on each call.
            return Storage.Read<Dictionary<string, object>>(StateFile, null) ?? new Dictionary<string, object>();
        }

        public static void Save(List<Dictionary<string, object>> presets, Dictionary<string, object> state)
        {
            // The folder is created before either write, and presets are written before state.
            Directory.CreateDirectory(Dir);
            Storage.Save(PresetsFile, presets);
            Storage.Save(StateFile, state);
        }

        public class Gift { public string key; public string name; public string file; public int price; }
        private static List<Gift> gifts;
        public static List<Gift> Gifts
        {
            get
            {
                // The list is built once. Entries that are not dictionaries are skipped, and
                // missing fields become "" or 0.
                if (gifts == null)
                {
                    gifts = new List<Gift>();
                    object val;
                    if (Bundled.TryGetValue("gifts", out val) && val is System.Collections.IEnumerable)
                        foreach (var o in (System.Collections.IEnumerable)val)
                        {
                            var d = o as Dictionary<string, object>; if (d == null) continue;
                            gifts.Add(new Gift { key = Str(d, "key", ""), name = Str(d, "name", ""), file = Str(d, "file", ""), price = Int(d, "price", 0) });
                        }
                }
                return gifts;
            }
        }

        /// <summary>ตัวพิมพ์เล็ก เก็บเฉพาะตัวอักษรและตัวเลข</summary>
        public static string Norm(string s)
        {
            // Example: "Rose Gift!" becomes "rosegift", and null becomes "".
            if (s == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char ch in s.ToLowerInvariant())
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        public static Gift FindGift(string name)
        {
            string n = Norm(name);
            // Names are compared after normalizing, so "Rose-Gift" matches "rose gift". When names
            // repeat, the first gift in the list wins. An input that normalizes to "" returns null
            // instead of matching an unnamed gift.
            return n == "" ? null : Gifts.FirstOrDefault(x => Norm(x.name) == n);
        }

        private static readonly Dictionary<string, BitmapImage> images = new Dictionary<string, BitmapImage>();
        public static BitmapImage Image(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            BitmapImage bmp;
            // Failed loads are also cached as null, so a missing file is checked only once per
            // name.
            if (images.TryGetValue(file, out bmp)) return bmp;
            try
            {
                string path = Path.Combine(GiftsDir, file);
                // Only a bare file name is accepted. For "sub/a.png", GetFileName returns "a.png",
                // which differs from the input, so the result is null.
                if (!File.Exists(path) || Path.GetFileName(file) != file) return null;
                bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open. The
                // image is decoded at 64 pixels wide.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 64;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from other threads.
                bmp.Freeze();
            }
            catch { bmp = null; }
            images[file] = bmp;
            return bmp;
        }

        // ---- state accessors ----
        public static string Str(Dictionary<string, object> d, string key, string fallback = "")
        {
            // Any non-null value is turned into text with ToString, so numbers and bools come back
            // as strings.
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : fallback;
        }
        public static bool Bool(Dictionary<string, object> d, string key, bool fallback)
        {
            object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
            // Accepts a real bool or text such as "True" or "false". Any other value gives the
            // fallback.
            if (v is bool) return (bool)v;
            bool b; return bool.TryParse(v.ToString(), out b) ? b : fallback;
        }
        public static int Int(Dictionary<string, object> d, string key, int fallback)
        {
            object v; decimal n;
            // Parsing goes through decimal with the invariant culture, so JSON numbers of any type
            // and strings such as "12.9" are accepted. The cast then truncates, so "12.9" gives
            // 12.
            return d != null && d.TryGetValue(key, out v) && v != null && decimal.TryParse(
                v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out n) ? (int)n : fallback;
        }
        public static Dictionary<string, object> Sub(Dictionary<string, object> d, string key)
        {
            object v;
            var sub = (d != null && d.TryGetValue(key, out v)) ? v as Dictionary<string, object> : null;
            // A missing key or a non-dictionary value is replaced by a new empty dictionary stored
            // in d. The result is null only when d is null.
            if (sub == null && d != null) { sub = new Dictionary<string, object>(); d[key] = sub; }
            return sub;
        }
    }
}
