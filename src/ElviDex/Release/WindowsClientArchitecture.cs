/*
 * Works out once, at type initialisation, whether the process runs as x86, x64 or arm64, and
 * decides from that whether a given release version is installable.
 */
using System;
using System.Runtime.InteropServices;

namespace ElviDex.Release
{
 internal static class WindowsClientArchitecture
 {
  const ushort Arm64Machine=0xAA64;
  static readonly Version UniversalSince=new Version(0,6,12);
  [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
  [DllImport("kernel32.dll")] static extern bool IsWow64Process2(IntPtr process,out ushort emulated,out ushort native);
  static string Detect()
  {
   if(!Environment.Is64BitProcess) return "x86";
   try
   {
    ushort emulated;
    ushort native;
    if(IsWow64Process2(GetCurrentProcess(),out emulated,out native))
    {
     // A zero emulated machine means the process is not running under WOW64, so the native machine
     // is the one that counts.
     ushort actual=emulated==0?native:emulated;
     if(actual==Arm64Machine) return "arm64";
    }
   }
   catch(EntryPointNotFoundException){}
   return "x64";
  }
  internal static readonly string Current=Detect();
  internal static bool SupportsRelease(string version)
  {
   Version parsed;
   // An x64 client accepts any version. Other architectures need a parsable version of 0.6.12 or
   // later, so "0.6.11" and "abc" both return false.
   return Current=="x64"||(Version.TryParse(version,out parsed)&&parsed>=UniversalSince);
  }
 }
}
