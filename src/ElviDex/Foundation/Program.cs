/*
 * Starts the desktop client. With --check-core it runs a headless self-test instead of the UI. In
 * that mode it returns 0 on success, 2 if a path of the form ../escape.exe was accepted, 3 if
 * Probe.exe is missing, and 1 on any exception, writing the exception to core-check-error.txt next
 * to the executable. Otherwise it allows a single desktop instance through two guards:
 * ProcessInstance.TryEnter, and an exclusive lock file in the storage root that stays open until
 * the main form closes. A duplicate launch exits with 17.
 */
using ElviDex.Runtime;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ElviDex.Foundation
{
 internal static class Program
 {
  [STAThread] static int Main(string[] args)
  {
   DalriVan.BoxPreferences.Activate();
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   if(Array.IndexOf(args,"--check-core")>=0)
   {
    try
    {
     DalriVan.Updater.SafePath(DalriVan.Storage.Root,"games/test.exe");
     // Success here means SafePath threw, so the escaping path was refused.
     bool blocked=false;try{DalriVan.Updater.SafePath(DalriVan.Storage.Root,@"../escape.exe");}catch{blocked=true;}
     if(!blocked) return 2;
     PtvAdapter.PrepareLocalProbe();
     return File.Exists(DalriVan.Updater.SafePath(DalriVan.Storage.Current(PtvAdapter.Probe).folder,"Probe.exe"))?0:3;
    }
    catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"core-check-error.txt"),e.ToString());return 1;}
   }
   Application.ThreadException += delegate(object sender,ThreadExceptionEventArgs e){MessageBox.Show(UiText.T("操作未完成，请刷新后重试。\n" )+e.Exception.Message,"ObdaRex");};
   using(ProcessInstance instance=ProcessInstance.TryEnter("Desktop"))
   {
    // The message is shown only when no existing window could be brought forward.
    if(instance==null) {if(!ProcessInstance.ActivateExisting()) MessageBox.Show(UiText.T("盒子已经运行，请查看当前或其他 Windows 会话中的盒子窗口。"),"ObdaRex");return 17;}
    LiveCollector.Translate=UiText.T;
    MainForm.WatchWindows();
    Directory.CreateDirectory(DalriVan.Storage.Root);
    FileStream owner;
    try{owner=new FileStream(Path.Combine(DalriVan.Storage.Root,"desktop-instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
    catch(IOException)
    {
     // When this variable is set, the failure exits silently without a message box.
     if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELVIDEX_START_SIGNAL"))) return 17;
     MessageBox.Show(UiText.T("盒子已经打开或数据目录暂时不可用，请先查看已打开的盒子窗口。" ),"ObdaRex");return 17;
    }
    // The lock file and the daily log sweep timer live exactly as long as the message loop. Both
    // are released after Application.Run returns.
    using(owner)using(ClientRuntimeLog.MaintainInBackground()) Application.Run(new MainForm());return 0;
   }
  }
 }
}
