/*
 * Downloads, verifies and installs a game package into the game's storage folder, and starts an
 * installed game with a checked session. Prepare holds an exclusive lock file in the game root and
 * reuses an installation the receipt lookup matches; otherwise it downloads into a staging folder,
 * checks size and SHA-256, extracts, saves a receipt, moves the payload into a new build folder
 * and points installed.json at it. ReadBlock puts a stall timeout on each download read. Launch
 * checks the session and origin, compares any session manifest with the current install, and
 * starts the built process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ElviDex.Foundation {
 internal static class GamePackageAdapter {
  /// <summary>
  /// A null id is checked as an empty string, which fails. A valid id is 2 to 64 characters long
  /// and starts with a lowercase letter or digit.
  /// </summary>
  internal static void ValidateId(string id) {
   if (!System.Text.RegularExpressions.Regex.IsMatch(id??"","^[a-z0-9][a-z0-9_-]{1,63}$"))
    throw new InvalidDataException("游戏标识无效");
  }

  internal static async Task Prepare(string id, GameManifest metadata, IProgress<string> progress,string origin= ClientApi.Origin, string token=null, CancellationToken cancellation=default(CancellationToken)) {
   ValidateId(id);
   if (metadata==null) throw new InvalidOperationException("后台尚未配置游戏包");
   var manifest=new DalriVan.Manifest{version=metadata.version,url=metadata.url,sha256=metadata.sha256,
    size=metadata.size,executable=metadata.executable};
   var game=new DalriVan.Game{id=id};
   var uri=new Uri(manifest.url);
   // A package is remote only when its URL is exactly the configured origin's game-packages path
   // for a 64-hex-digit zip, with no query, fragment or user info. Remote downloads later get no
   // redirects, no proxy and a shorter timeout.
   bool remote=(uri.Scheme=="http"||uri.Scheme=="https") && uri.GetLeftPart(UriPartial.Authority)==origin &&
    System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath,
    "^/api/v1/game-packages/[0-9a-f]{64}\\.zip$") && uri.Query=="" && uri.Fragment=="" && uri.UserInfo=="";
   // Only non-remote URLs go through the updater's full manifest check.
   if (!remote) DalriVan.Updater.Validate(manifest);
   // A copy with a fixed HTTPS URL lets the updater check version, hash, size and executable for
   // remote packages too.
   var external=new DalriVan.Manifest{version=manifest.version,url="https://127.0.0.1/local-package.zip",
    sha256=manifest.sha256,size=manifest.size,executable=manifest.executable};
   DalriVan.Updater.Validate(external);
   var root=DalriVan.Storage.GameRoot(game);
   Directory.CreateDirectory(root);
   // Because the lock is opened with FileShare.None, a second concurrent Prepare for the same game
   // fails to open it instead of waiting for it.
   using (var lockFile=new FileStream(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,
    FileAccess.ReadWrite,FileShare.None)) {
    progress.Report("正在检查已安装游戏");
    var current=DalriVan.Storage.Current(game);
    var installed=await Task.Run(delegate {
     return GameInstallReceipt.Find(game,manifest,current,cancellation);
    },cancellation);
    cancellation.ThrowIfCancellationRequested();
    if (installed!=null) {
     // installed.json is rewritten only when the matching installation is not already the current
     // one.
     if (!object.ReferenceEquals(installed,current)) {
      SelectInstallation(root,installed);
     }
     progress.Report("使用已安装游戏");
     return;
    }
    var stagingRoot=Path.GetFullPath(Path.Combine(root,"stage-"+Guid.NewGuid().ToString("N")));
    Directory.CreateDirectory(stagingRoot);
    try {
     var package=Path.Combine(stagingRoot,"download.zip");
     var target=Path.Combine(stagingRoot,"payload");
     Directory.CreateDirectory(target);
     var handler=new HttpClientHandler();
     handler.AllowAutoRedirect=!remote;
     handler.UseProxy=!remote;
     using (var client=new HttpClient(handler)) {
     client.Timeout=TimeSpan.FromMinutes(remote?10:30);
      using (var request=new HttpRequestMessage(HttpMethod.Get,manifest.url)) {
       if (remote && uri.Scheme=="https" && !string.IsNullOrEmpty(token))
        request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
       using (HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation)) {
        response.EnsureSuccessStatusCode();
        // After redirects, the final URI of a non-remote download must still be HTTPS.
        if (!remote && response.RequestMessage.RequestUri.Scheme!="https")
         throw new InvalidDataException("游戏下载地址必须使用 HTTPS");
        // A remote response must declare exactly the manifest size. A non-remote response is
        // checked only when it sends a Content-Length.
        if ((remote || response.Content.Headers.ContentLength.HasValue) && response.Content.Headers.ContentLength!=manifest.size)
         throw new InvalidDataException("游戏包大小与后台记录不符");
        using (Stream input=await response.Content.ReadAsStreamAsync())
        using (FileStream output=File.Create(package)) {
         var buffer=new byte[81920]; long total=0;
         while (true) {
          int n=await ReadBlock(input,buffer,cancellation);
          if (n<=0) break;
          total+=n;
          // This stops the download as soon as it passes the agreed size, which also keeps the
          // percentage below from dividing by a zero size.
          if (total>manifest.size) throw new InvalidDataException("游戏包超出约定大小");
          await output.WriteAsync(buffer,0,n,cancellation);
          // For example, 50 of 200 bytes reports 25%.
          progress.Report("下载游戏包 "+(total*100/manifest.size)+"%");
         }
         if (total!=manifest.size) throw new InvalidDataException("游戏包下载不完整");
        }
       }
      }
     }
     cancellation.ThrowIfCancellationRequested();
     progress.Report("正在验证游戏文件");
     var digest=await Task.Run(() => GameInstallReceipt.Digest(package,cancellation),cancellation);
     if (!string.Equals(digest,manifest.sha256,StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("游戏包校验失败，未安装");
     progress.Report("正在安装游戏");
     await Task.Run(() => DalriVan.Updater.Extract(package,target,cancellation),cancellation);
     // SafePath resolves the executable inside the extracted payload, so a package without its
     // start file is never moved or selected.
     if (!File.Exists(DalriVan.Updater.SafePath(target,manifest.executable)))
      throw new InvalidDataException("游戏包缺少启动文件");
     await Task.Run(() => GameInstallReceipt.Save(target,manifest,cancellation),cancellation);
     cancellation.ThrowIfCancellationRequested();
     var dir=DalriVan.Updater.SafePath(root,"build-"+manifest.version+"-"+Guid.NewGuid().ToString("N"));
     // The receipt is saved before the move, so it goes with the payload into the new build
     // folder.
     Directory.Move(target,dir);
     var installedMetadata=new DalriVan.Installed{version=manifest.version,folder=dir,
     executable=manifest.executable,sha256=manifest.sha256};
     SelectInstallation(root,installedMetadata);
    } finally {
     // Only a staging path inside the game root is deleted, whether the install succeeded or
     // failed.
     if (stagingRoot.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+
      Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) &&
      Directory.Exists(stagingRoot))
      Directory.Delete(stagingRoot,true);
    }
   }
  }

  private static void SelectInstallation(string root,DalriVan.Installed installed) {
   try { DalriVan.Storage.Save(Path.Combine(root,"installed.json"),installed); }
   catch (Exception exception) {
    // Exceptions other than IO and access errors are rethrown unchanged.
    if (!(exception is IOException) && !(exception is UnauthorizedAccessException)) throw;
    throw new IOException("游戏安装记录无法写入，请检查文件占用或安装目录权限后重试。",exception);
   }
  }

  private static async Task<int> ReadBlock(Stream input,byte[] buffer,CancellationToken cancellation) {
   cancellation.ThrowIfCancellationRequested();
   using (var stalled=CancellationTokenSource.CreateLinkedTokenSource(cancellation,
    CancellationToken.None)) {
    // The 30-second delay restarts for every block, so it measures time with no data rather than
    // the whole download.
    Task<int> read=input.ReadAsync(buffer,0,buffer.Length,cancellation); Task delay=Task.Delay(TimeSpan.FromSeconds(30),stalled.Token);
    var completed=await Task.WhenAny(read,delay);
    if (!object.ReferenceEquals(completed,read)) {
     // After a timeout nobody awaits the read any more, so this continuation reads its exception
     // if it faults.
     Action<Task<int>> observeAbortedRead=delegate(Task<int> task) {
      GC.KeepAlive(task.Exception);
     };
     GC.KeepAlive(read.ContinueWith(observeAbortedRead,CancellationToken.None,
      TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|
      TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default));
     // Cancellation by the caller wins over reporting a timeout.
     cancellation.ThrowIfCancellationRequested();
     throw new TimeoutException("游戏下载长时间没有收到数据，请重试。");
    }
    // This stops the pending delay once the read finishes first.
    stalled.Cancel();
    return await read;
   }
  }

  internal static Process Launch(string id, GameSession session,
   string origin=ClientApi.Origin,
   ElviDex.Runtime.ProcessInstance instance=null, string launchId=null) {
   ValidateId(id);
   Guid identifier;
   // The session code must be 43 characters long, the session id must parse as a GUID, and
   // protocolGame must be positive.
   if (session==null || !System.Text.RegularExpressions.Regex.IsMatch(session.code??"","^[A-Za-z0-9_-]{43}$") ||
    !Guid.TryParse(session.id,out identifier) || session.protocolGame<=0)
    throw new InvalidDataException("游戏启动身份无效");
   if (origin!=ClientApi.Origin && origin!="http://127.0.0.1:36546" && origin!=DalriVan.BoxPreferences.Endpoint(
    DalriVan.BoxPreferences.Current.service)) throw new InvalidDataException("游戏服务地址无效");
   var game=new DalriVan.Game{id=id}; var current=DalriVan.Storage.Current(game);
   // When the session names a manifest, the current install must have the same hash and version,
   // or launching stops.
   if (session.manifest!=null && (current==null ||
    !string.Equals(current.sha256,session.manifest.sha256,StringComparison.OrdinalIgnoreCase) ||
    current.version!=session.manifest.version)) throw new InvalidDataException("游戏包版本已变化，请重试启动");
   var info=GameStartPath.ForInstalled(game,current);
   string language=DalriVan.BoxPreferences.Current.language;
   // The language's position in the preferences list picks the protocol value, so index 2 gives 4.
   int protocolLanguage=new[]{0,1,4,2,8,5,6,7}[
    Array.IndexOf(DalriVan.BoxPreferences.Languages,language)];
   info.EnvironmentVariables["ELVIDEX_LANGUAGE"]=language;
   info.Arguments="-c "+session.code+" -lan "+protocolLanguage+" -plat-type 7 -game "+session.protocolGame+" -api-base "+origin+" -box-session "+session.id;
   info.EnvironmentVariables["ELVIDEX_API_BASE"]=origin;
   info.EnvironmentVariables["ELVIDEX_GAME_SESSION"]=session.id;
   // With a process instance, launching goes through GameHost. Otherwise the start info is started
   // directly.
   if (instance!=null) return GameHost.Launch(info,instance,launchId);
   return GameStartPath.Start(info);
  }
 }
}
