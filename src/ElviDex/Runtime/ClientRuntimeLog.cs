/*
 * Writes timestamped UTF-8 log lines into segment files under root/product/group, and starts a new
 * segment when the current one fills or the UTC day changes. Before each new segment, Sweep trims
 * every product and group under the root, so the total plus one full segment stays within the
 * quota. Sweep deletes runtime files older than 7 days and error files older than 30 days, then
 * the oldest runtime files, then error files, until the total fits. Directories that are links are
 * refused. I/O failures are swallowed, so logging never throws from Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElviDex.Runtime
{
 internal sealed class ClientRuntimeLog : IDisposable
 {
  internal const long MaxBytes=500L*1024*1024;
  const long SegmentBytes=25L*1024*1024;
  static readonly string[] Products={"box","sanguo"};
  static readonly string[] Groups={"runtime","error"};
  static readonly Regex ManagedFile=new Regex(@"\A[0-9]{8}T[0-9]{6}Z-[0-9a-f]{32}\.log\z",RegexOptions.CultureInvariant);
  static readonly object CleanupLock=new object();
  static string LogRoot
  {
   get
   {
    string root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    if(string.IsNullOrEmpty(root)) throw new IOException("Local application data is unavailable.");
    return Path.Combine(root,"ObdaRex","logs");
   }
  }
  internal ClientRuntimeLog(string product,bool error=false):this(LogRoot,product,error,SegmentBytes,MaxBytes,()=>DateTime.UtcNow){}
  readonly string root;
  readonly string product;
  readonly string group;
  readonly object writerLock=new object();
  readonly Func<DateTime> clock;
  readonly long segmentLimit;
  readonly long quota;
  FileStream current;
  DateTime currentDay;
  bool disposed;
  internal ClientRuntimeLog(string root,string product,bool error,long segmentLimit,long quota,Func<DateTime> clock)
  {
   // Requiring quota >= segmentLimit keeps the sweep limit, quota minus segmentLimit, from going
   // negative.
   if(!Products.Contains(product)||segmentLimit<=0||quota<segmentLimit) throw new ArgumentException("Invalid client log policy.");
   this.root=Path.GetFullPath(root);this.product=product;group=error?"error":"runtime";
   this.segmentLimit=segmentLimit;this.quota=quota;this.clock=clock;
  }
  /// <summary>
  /// Recurses to the drive root first, so every ancestor is checked as well as the directory
  /// itself. Without create, a missing directory throws an IOException, which the callers catch.
  /// </summary>
  static void PlainDirectory(string directory,bool create)
  {
   DirectoryInfo info=new DirectoryInfo(directory);
   if(info.Parent!=null) PlainDirectory(info.Parent.FullName,create);
   if(create) Directory.CreateDirectory(directory);
   FileAttributes attributes=File.GetAttributes(directory);
   if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=FileAttributes.Directory) throw new IOException("Managed client log directory must not be a link.");
  }
  static string GroupPath(string root,string product,string group)
  {
   return Path.Combine(root,product,group);
  }
  internal void WriteLine(string text)
  {
   byte[] bytes=Encoding.UTF8.GetBytes(clock().ToString("o",CultureInfo.InvariantCulture)+" "+text+Environment.NewLine);
   Write(bytes,bytes.Length);
  }
  internal void Write(byte[] data,int count)
  {
   lock(writerLock)
   {
    if(disposed) return;
    try
    {
     DateTime now=clock();
     int offset=0;
     while(offset<count)
     {
      // A segment is replaced when there is none, when it has reached the limit, or when the date
      // differs from the one it was opened on.
      if(current==null||current.Length>=segmentLimit||currentDay!=now.Date)
      {
       CloseCurrent();
       Sweep(root,now,quota-segmentLimit);
       string directory=GroupPath(root,product,group);
       PlainDirectory(directory,true);
       // The name matches ManagedFile, so Sweep will recognise this file. CreateNew together with
       // the GUID keeps two writers from sharing a file.
       string name=now.ToString("yyyyMMdd'T'HHmmss'Z'",CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N")+".log";
       current=new FileStream(Path.Combine(directory,name),FileMode.CreateNew,FileAccess.Write,FileShare.Read);
       currentDay=now.Date;
      }
      // With a 25 MiB limit, a 24 MiB segment and 3 MiB of data, 1 MiB is written here. The loop
      // then opens a fresh segment for the remaining 2 MiB.
      int chunk=(int)Math.Min(count-offset,segmentLimit-current.Length);
      current.Write(data,offset,chunk);
      offset+=chunk;
     }
     if(current!=null) current.Flush();
    }
    catch(IOException) {CloseCurrent();}
    catch(UnauthorizedAccessException) {CloseCurrent();}
   }
  }
  void CloseCurrent()
  {
   if(current==null) return;
   // The field is cleared before disposing, so a failed Dispose still leaves no half-closed stream
   // in use.
   FileStream closing=current;current=null;
   try{closing.Dispose();}catch(IOException){}catch(UnauthorizedAccessException){}
  }
  public void Dispose()
  {
   lock(writerLock){disposed=true;CloseCurrent();}
  }
  internal static IDisposable MaintainInBackground()
  {
   // The first sweep runs at once and later ones run daily. Disposing the returned timer stops
   // them.
   return new Timer(delegate(object state)
   {
    try{Sweep(LogRoot,DateTime.UtcNow,MaxBytes);}
    catch(IOException){}
    catch(UnauthorizedAccessException){}
   },null,TimeSpan.Zero,TimeSpan.FromDays(1));
  }
  internal static void Sweep(string root,DateTime utcNow,long limit)
  {
   lock(CleanupLock)
   {
    List<Segment> files=new List<Segment>();long total=0;
    foreach(string itemProduct in Products)
    foreach(string itemGroup in Groups)
    {
     string directory=GroupPath(root,itemProduct,itemGroup);
     try
     {
      PlainDirectory(directory,false);
      foreach(FileInfo file in new DirectoryInfo(directory).EnumerateFiles("*.log",SearchOption.TopDirectoryOnly))
      {
       if(!ManagedFile.IsMatch(file.Name)||(file.Attributes&FileAttributes.ReparsePoint)!=0) continue;
       Segment item=new Segment(file,itemGroup=="error");
       // A file past its age limit is not counted once it has been deleted. If deletion fails, it
       // is kept and counted toward the quota.
       if((utcNow-item.Modified).TotalDays>=(item.Error?30:7)&&Remove(item)) continue;
       files.Add(item);total+=item.Length;
      }
     }
     catch(IOException){}
     catch(UnauthorizedAccessException){}
    }
    // Sorting on Error puts runtime files ahead of error files, oldest first within each kind.
    foreach(Segment item in files.OrderBy(file=>file.Error).ThenBy(file=>file.Modified))
    {
     if(total<=limit) return;
     if(Remove(item)) total-=item.Length;
    }
   }
  }
  static bool Remove(Segment item)
  {
   try
   {
    string directoryPath=item.File.DirectoryName??"";
    if(directoryPath.Length==0) return false;
    PlainDirectory(directoryPath,false);
    item.File.Refresh();
    // A file that has changed since enumeration, or has become a link, is left in place and
    // reported as not removed.
    if(!item.File.Exists||(item.File.Attributes&FileAttributes.ReparsePoint)!=0||item.File.LastWriteTimeUtc!=item.Modified||item.File.Length!=item.Length) return false;
    item.File.Delete();
    return true;
   }
   catch(IOException){return false;}
   catch(UnauthorizedAccessException){return false;}
  }
  sealed class Segment
  {
   internal readonly FileInfo File;
   internal readonly DateTime Modified;
   internal readonly long Length;
   internal readonly bool Error;
   internal Segment(FileInfo file,bool error)
   {
    File=file;Modified=file.LastWriteTimeUtc;Length=file.Length;Error=error;
   }
  }
 }
}
