/*
 * Resolves a path to the final form Windows reports for it, following links and reparse points, by
 * opening it and calling GetFinalPathNameByHandle. The path must already exist, and the result is
 * returned without the \\?\ prefix so that callers get an ordinary drive path or an ordinary
 * \\server\share path.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ElviDex.Foundation
{
 internal static class LocalDataDirectory
 {
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,StringBuilder path,uint length,uint flags);
  internal static string Resolve(string logicalPath)
  {
   string full=Path.GetFullPath(logicalPath);
   // Zero access with shared read, write and delete opens an existing entry without locking it.
   // FILE_FLAG_BACKUP_SEMANTICS allows a directory to be opened as well as a file.
   using(SafeFileHandle handle=CreateFile(full,0,0x7,IntPtr.Zero,3,0x02000000,IntPtr.Zero))
   {
    if(handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(),"无法读取本地数据目录");
    StringBuilder path=new StringBuilder(1024);
    uint length=GetFinalPathNameByHandle(handle,path,(uint)path.Capacity,0);
    if(length==0) throw new Win32Exception(Marshal.GetLastWin32Error(),"无法确认本地数据目录");
    // If the buffer is too small, the API returns the required size including the terminator, so
    // the call is retried once with a buffer of that size.
    if(length>=path.Capacity)
    {
     path.Capacity=checked((int)length+1);
     length=GetFinalPathNameByHandle(handle,path,(uint)path.Capacity,0);
    }
    if(length==0 || length>=path.Capacity) throw new IOException("无法确认完整的本地数据路径");
    string value=path.ToString();
    // For example, \\?\UNC\srv\share\x becomes \\srv\share\x.
    if(value.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)) return @"\\"+value.Substring(8);
    if(value.StartsWith(@"\\?\",StringComparison.Ordinal)) return value.Substring(4);
    return value;
   }
  }
 }
}
