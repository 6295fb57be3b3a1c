/*
 * Keeps a local copy of game guide materials under a "game-materials" folder: an index.json of
 * records, a catalog file, and PNG images named by the SHA-256 hex of their bytes. The constructor
 * loads the index, and any read failure leaves the store empty. Refresh builds a new record set
 * from the API and downloads missing images, verifying each hash. It writes the index, then swaps
 * records. An exception from Refresh leaves the previous records in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElviDex.Foundation {
public sealed class GuideSection { public string title, text, imageHash; }
public sealed class MaterialDocument { public string title, iconHash, coverHash; public int sortOrder; public List<GuideSection> sections; }
/// <summary>
/// publishedRevision may be null, and Refresh reuses a cached document only when it is non-null and
/// unchanged.
/// </summary>
public sealed class GameMaterial { public string gameId, updatedAt; public int revision; public int? publishedRevision; public MaterialDocument document; }

// Local replaceable copy; callers use Get/Image/Refresh and retain the previous copy when refresh fails.
sealed class GameMaterialStore {
 readonly string root;
 readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
 /// <summary>
 /// Refresh replaces the whole dictionary and never changes it in place.
 /// </summary>
 Dictionary<string,GameMaterial> records = new Dictionary<string,GameMaterial>();
 internal GameMaterialStore(string dataRoot = null) {
  root = Path.Combine(dataRoot ?? DalriVan.Storage.Root, "game-materials");
  // A missing or corrupt file, or two entries with the same gameId (ToDictionary throws), leaves
  // records empty.
  try { records = json.Deserialize<List<GameMaterial>>(File.ReadAllText(Path.Combine(root, "index.json"))).ToDictionary(r=>r.gameId); } catch {}
 }
 internal GameMaterial Get(string id) { GameMaterial value; return records.TryGetValue(id,out value) ? value : null; }
 /// <summary>
 /// A missing or unreadable catalog yields an empty list, never null.
 /// </summary>
 internal List<GameRecord> Catalog() { try { return json.Deserialize<List<GameRecord>>(File.ReadAllText(Path.Combine(root,"catalog.json"))) ?? new List<GameRecord>(); } catch { return new List<GameRecord>(); } }
 internal void SaveCatalog(List<GameRecord> catalog) { try { Atomic("catalog.json", Encoding.UTF8.GetBytes(json.Serialize(catalog))); } catch { } }
 /// <summary>
 /// Exactly 64 lowercase hex characters; \A and \z reject a trailing newline, which $ would allow.
 /// </summary>
 internal static bool ValidHash(string value) { return value != null && Regex.IsMatch(value,@"\A[a-f0-9]{64}\z"); }
 /// <summary>
 /// Lowercase hex without dashes, the same format ValidHash accepts.
 /// </summary>
 static string Hash(byte[] bytes) { using(var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Stored bytes are hashed again on every read, so a corrupted or renamed file returns null.
 /// </summary>
 internal byte[] ImageBytes(string hash) { if(!ValidHash(hash)) return null; try { var bytes=File.ReadAllBytes(Path.Combine(root,hash+".png")); return Hash(bytes)==hash ? bytes : null; } catch { return null; } }
 /// <summary>
 /// The bitmap is copied so that the stream and the decoded image can be disposed before returning.
 /// </summary>
 internal Bitmap Image(string hash) { var bytes=ImageBytes(hash); if(bytes==null) return null; try { using(var copy=new MemoryStream(bytes)) using(var image=System.Drawing.Image.FromStream(copy,true,true)) return new Bitmap(image); } catch { return null; } }
 static IEnumerable<string> Images(MaterialDocument doc) { if(doc==null) return Enumerable.Empty<string>();
  // Icon, cover and section images; null or malformed hashes are dropped and duplicates removed.
  return new[]{doc.iconHash,doc.coverHash}.Concat((doc.sections ?? new List<GuideSection>()).Select(s=>s.imageHash)).Where(ValidHash).Distinct(); }
 /// <summary>
 /// The unique temp name keeps concurrent writes apart. Replace or Move puts the full file in
 /// place, and the finally block deletes a leftover temp file.
 /// </summary>
 void Atomic(string name, byte[] bytes) { Directory.CreateDirectory(root); var final=Path.Combine(root,name); var temp=final+"."+Guid.NewGuid().ToString("N")+".tmp";
  try { File.WriteAllBytes(temp,bytes); if(File.Exists(final)) File.Replace(temp,final,null); else File.Move(temp,final); } finally { if(File.Exists(temp)) File.Delete(temp); } }
 internal async Task Refresh(ClientApi api) {
  var list = await api.Call<List<GameMaterial>>("game-materials",null);
  var merged = new Dictionary<string,GameMaterial>();
  foreach(var summary in list) {
   GameMaterial old=Get(summary.gameId), current=summary;
   // A cached document is reused only when the published revision matches; otherwise the full
   // record is fetched.
   if(summary.publishedRevision!=null && old!=null && old.publishedRevision==summary.publishedRevision && old.document!=null)
    current=new GameMaterial{gameId=summary.gameId,revision=summary.revision,publishedRevision=summary.publishedRevision,updatedAt=summary.updatedAt,document=old.document};
   else current=await api.Call<GameMaterial>("game-materials/"+Uri.EscapeDataString(summary.gameId),null);
   if(current.document!=null) {
    // One document without sections aborts the whole refresh.
    if(current.document.sections==null) throw new InvalidDataException("开播文档格式无效");
    foreach(var hash in Images(current.document)) {
     if(ImageBytes(hash)!=null) continue;
     var bytes=await api.ImageBytes("game-assets/"+hash);
     // A downloaded image whose hash does not match aborts the refresh before it is saved.
     if(Hash(bytes)!=hash) throw new InvalidDataException("图片校验未通过");
     Atomic(hash+".png",bytes);
    }
   }
   // A gameId listed twice makes Add throw and fails the refresh.
   merged.Add(summary.gameId,current);
  }
  // The index is written before records is swapped, so a failed write keeps the old records in
  // memory.
  Atomic("index.json", Encoding.UTF8.GetBytes(json.Serialize(merged.Values.ToList())));
  records = merged;
 }
}
}
