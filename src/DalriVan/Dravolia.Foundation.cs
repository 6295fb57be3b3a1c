/*
 * Defines the JSON-mapped records for games, manifests, install records and settings, fetches
 * Roblox cover images, and persists JSON files. RobloxArtwork.Get checks a universe id, then hands
 * every caller for that id one shared download task from a locked cache. Storage reads files with
 * a fallback on any failure and writes through a temporary file. Each game's folder sits under
 * BoxPreferences.GamesRoot, named by its checked id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;

namespace DalriVan
{
public class Game
{
    public string id, name, description, descriptionEn, manifestUrl, category, placeId, cover;
    public string companionManifestUrl, universeId, newBadge, access;
    public bool playTicket;
}

public class Manifest
{
    public string version, url, sha256, executable;
    public long size;
}

public class Installed
{
    public string version, folder, executable, sha256;
}

public class Settings
{
    public string language = "en", theme = "Midnight";
    public bool autoUpdate = true, gameToEarnWithRoblox = true;
    public List<string> favorites = new List<string>();
}

public class RobloxThumbnail
{
    public string state, imageUrl;
}

public class RobloxThumbnailGroup
{
    public RobloxThumbnail[] thumbnails;
}

public class RobloxThumbnailResponse
{
    public RobloxThumbnailGroup[] data;
}

public static class RobloxArtwork
{
    static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(8),
        // Keep this small so a malformed or compromised endpoint cannot
        // turn into a memory attack.
        MaxResponseContentBufferSize = 8L * 1024 * 1024
    };
    /// <summary>
    /// Holds tasks rather than bytes, so concurrent callers for one id await one request; a faulted
    /// task stays cached, so later calls for that id get the same failure.
    /// </summary>
    static readonly Dictionary<string, Task<byte[]>> Cache = new Dictionary<string, Task<byte[]>>();

    public static Task<byte[]> Get(string universeId)
    {
        long id;
        // Rejects non-numeric, zero and negative ids before any request is made; "0" or "abc"
        // throws.
        if (!long.TryParse(universeId, out id) || id <= 0) throw new Exception("Invalid Roblox universe");
        lock (Cache)
        {
            Task<byte[]> task;
            // Keys on the raw string, so "42" and "042" download separately.
            if (!Cache.TryGetValue(universeId, out task)) Cache[universeId] = task = Download(id);
            return task;
        }
    }

    static async Task<byte[]> Download(long id)
    {
        var json = await Http.GetStringAsync("https://thumbnails.roblox.com/v1/games/multiget/thumbnails?universeIds=" + id + "&countPerUniverse=1&defaults=false&size=768x432&format=Png&isCircular=false");
        var response = new JavaScriptSerializer().Deserialize<RobloxThumbnailResponse>(json);
        // Takes the first "Completed" thumbnail across all groups, with null arrays counted as
        // empty.
        var thumbnail = (response.data ?? new RobloxThumbnailGroup[0])
            .SelectMany(g => g.thumbnails ?? new RobloxThumbnail[0])
            .FirstOrDefault(t => t.state == "Completed");
        Uri uri;
        // Passes only an absolute https URL on rbxcdn.com or one of its subdomains; a missing
        // completed thumbnail also throws here.
        if (thumbnail == null || !Uri.TryCreate(thumbnail.imageUrl, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            (uri.Host != "rbxcdn.com" && !uri.Host.EndsWith(".rbxcdn.com", StringComparison.OrdinalIgnoreCase)))
            throw new Exception("Roblox cover is pending");
        return await Http.GetByteArrayAsync(uri);
    }
}

public static class Storage
{
    public static readonly string Root = BoxPreferences.Root;
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static T Read<T>(string path, T fallback)
    {
        // A missing file, a read error or invalid JSON all yield the fallback.
        try { return Json.Deserialize<T>(File.ReadAllText(path)); } catch { return fallback; }
    }
    public static void Save(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The target is swapped in whole from the sibling .tmp, by File.Replace when it exists and
        // File.Move when it does not.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Json.Serialize(value), Encoding.UTF8);
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    public static string GameRoot(Game g)
    {
        // Only letters, digits, '-' and '_' pass, so the id stays one folder name; "../x" throws.
        if (string.IsNullOrWhiteSpace(g.id) || g.id.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) throw new Exception(AppLanguage.T("Game ID ไม่ถูกต้อง"));
        return Path.Combine(BoxPreferences.GamesRoot, g.id);
    }
    /// <summary>
    /// Null when installed.json is absent or unreadable.
    /// </summary>
    public static Installed Current(Game g) { return Read<Installed>(Path.Combine(GameRoot(g), "installed.json"), null); }
}
}
