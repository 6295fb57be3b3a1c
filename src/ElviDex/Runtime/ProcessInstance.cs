/*
 * Enforces a single running instance per process kind (Desktop, Game or Update) through named
 * global mutexes, and tracks a launched game through a named global job object. A caller runs
 * TryEnter, which does one of three things. It creates the kind's mutex, or adopts a mutex handed
 * down by a parent through the environment token that PrepareChild wrote, or returns null when
 * another instance or a conflicting kind is running. Game and Update exclude each other, and Game
 * also counts as running while the job still holds a live process. ActivateExisting and
 * ActivateWindow form a broadcast handshake that raises an existing window and signals back
 * through a named event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ElviDex.Runtime {
    public sealed class ProcessInstance:IDisposable
    {
        public const string Prefix="ElviDex.ProductV1";
        /// <summary>
        /// Registering the same string returns the same message id in every process of the session,
        /// so the sender and the receiver of the broadcast agree on it.
        /// </summary>
        public static readonly uint ActivateMessage=RegisterWindowMessage("ElviDex.ProductV1.Activate");
        [StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { public int length; public IntPtr descriptor; public int inherit; }
        /// <summary>
        /// Matches the basic process information layout; only parent, the parent process id, is
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct ProcessInfo { public IntPtr reserved1, peb, reserved2, reserved3, pid, parent; }
        /// <summary>
        /// Zero-initialised when used, so only the flags set explicitly take effect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct JobLimits { public long processTime,jobTime; public uint flags; public UIntPtr minimum,maximum; public uint active; public UIntPtr affinity; public uint priority,scheduling; }
        [StructLayout(LayoutKind.Sequential)] struct IoCounters { public ulong readOperations,writeOperations,otherOperations,readBytes,writeBytes,otherBytes; }
        [StructLayout(LayoutKind.Sequential)] struct ExtendedLimits { public JobLimits basic; public IoCounters io; public UIntPtr processMemory,jobMemory,peakProcessMemory,peakJobMemory; }
        /// <summary>
        /// Only active, the number of processes currently in the job, is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct JobAccounting { public long user,kernel,periodUser,periodKernel; public uint pageFaults,total,active,terminated; }
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string value,uint revision,out IntPtr descriptor,IntPtr size);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeWaitHandle CreateMutex(ref SecurityAttributes attributes,bool owner,string name);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeWaitHandle OpenMutex(uint access,bool inherit,string name);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateJobObject(ref SecurityAttributes attributes,string name);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeFileHandle OpenJobObject(uint access,bool inherit,string name);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool QueryInformationJobObject(SafeFileHandle job,int type,ref JobAccounting value,int size,IntPtr length);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool QueryInformationJobObject(SafeFileHandle job,int type,IntPtr value,int size,IntPtr length);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool AssignProcessToJobObject(SafeFileHandle job,IntPtr process);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetInformationJobObject(SafeFileHandle job,int type,ref ExtendedLimits value,int size);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool DuplicateHandle(IntPtr sourceProcess,IntPtr source,IntPtr targetProcess,out IntPtr target,uint access,bool inherit,uint options);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr value);
        [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr process,int type,ref ProcessInfo info,int size,out int used);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern uint RegisterWindowMessage(string message);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window,uint message,IntPtr w,IntPtr l);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window,int command);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] static extern IntPtr GetLastActivePopup(IntPtr window);
        readonly string kind;
        /// <summary>
        /// Events from earlier PrepareChild calls stay open until Dispose, so children launched
        /// earlier can still open and set them.
        /// </summary>
        readonly List<EventWaitHandle> previousAdoptions=new List<EventWaitHandle>();
        /// <summary>
        /// Event for the most recent child launch; ChildAdopted polls it.
        /// </summary>
        EventWaitHandle adopted;
        /// <summary>
        /// Mutex handle held for this instance's lifetime, whether it was created here or opened by
        /// adoption.
        /// </summary>
        SafeWaitHandle handle;

        ProcessInstance(string kind,SafeWaitHandle handle){this.kind=kind;this.handle=handle;}
        static string Name(string kind){
            // The whitelist keeps arbitrary text out of the global object name.
            if(kind!="Desktop"&&kind!="Game"&&kind!="Update") throw new ArgumentException("Unknown process kind");
            return @"Global\ElviDex.ProductV1."+kind;
        }
        // SYSTEM + Administrators + Authenticated Users; no Everyone/NULL.
        static SafeWaitHandle Create(string kind,out bool exists){
            IntPtr descriptor;
            if(!ConvertStringSecurityDescriptorToSecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;AU)",1,out descriptor,IntPtr.Zero)) throw new Win32Exception();
            try{
                SecurityAttributes attributes=new SecurityAttributes{length=Marshal.SizeOf(typeof(SecurityAttributes)),descriptor=descriptor};
                SafeWaitHandle value=CreateMutex(ref attributes,false,Name(kind));
                int error=Marshal.GetLastWin32Error();
                // 183 means the mutex already existed. 5 (access denied) means it exists under a
                // descriptor this caller cannot open, so that case also counts as existing even
                // though the handle is invalid. The mutex is created unowned, so only the named
                // object's presence marks a running instance.
                exists=error==183||error==5;
                if(value.IsInvalid&&!exists){value.Dispose();throw new Win32Exception(error);}
                return value;
            } finally{LocalFree(descriptor);}
        }
        public static bool HasActiveProcess(SafeFileHandle job){
            JobAccounting value=new JobAccounting();
            // Info class 1 returns basic accounting.
            if(!QueryInformationJobObject(job,1,ref value,Marshal.SizeOf(typeof(JobAccounting)),IntPtr.Zero)) throw new Win32Exception();
            return value.active!=0;
        }
        public static int[] GameProcessIds(SafeFileHandle job){
            // Capacity doubles from 64 up to 65536 ids; a list still larger ends in the exception
            // below.
            for(int capacity=64;capacity<=65536;capacity*=2){
                // The buffer holds two 32-bit counts followed by pointer-sized ids, so the count
                // at offset 4 is the number of ids actually written.
                int length=8+capacity*IntPtr.Size;IntPtr value=Marshal.AllocHGlobal(length);
                try{
                    if(QueryInformationJobObject(job,3,value,length,IntPtr.Zero)){
                        int count=Marshal.ReadInt32(value,4);int[] ids=new int[count];
                        for(int index=0;index<count;index++) ids[index]=checked((int)Marshal.ReadIntPtr(value,8+index*IntPtr.Size).ToInt64());
                        return ids;
                    }
                    // 234 (more data) means the buffer was too small, so the loop retries with
                    // double capacity; any other error throws.
                    if(Marshal.GetLastWin32Error()!=234) throw new Win32Exception();
                }finally{Marshal.FreeHGlobal(value);}
            }
            throw new InvalidOperationException("游戏进程数量异常");
        }
        public static void RetainGameJob(SafeFileHandle job,IntPtr process){
            IntPtr duplicate;
            // -1 is the current-process pseudo handle, and option 2 keeps the same access. The
            // copy lives in the target process and keeps the job object alive while that process
            // runs, so the returned value is not used here.
            if(!DuplicateHandle(new IntPtr(-1),job.DangerousGetHandle(),process,out duplicate,0,false,2)) throw new Win32Exception();
        }
        public static SafeFileHandle OpenGameJob(){
            SafeFileHandle value=OpenJobObject(0x001f003f,false,@"Global\ElviDex.ProductV1.GameJob");
            if(value.IsInvalid){value.Dispose();throw new Win32Exception();}
            return value;
        }
        public static void ProtectPendingGame(SafeFileHandle job,bool pending){
            ExtendedLimits limits=new ExtendedLimits();
            // 0x2000 is kill-on-job-close: while pending, closing the last job handle ends every
            // process in the job. Passing false clears every basic flag.
            limits.basic.flags=pending?0x2000u:0u;
            if(!SetInformationJobObject(job,9,ref limits,Marshal.SizeOf(typeof(ExtendedLimits)))) throw new Win32Exception();
        }
        static bool GameJobRunning(){
            using(SafeFileHandle job=OpenJobObject(0x0004,false,@"Global\ElviDex.ProductV1.GameJob")){
                // Not found (2) means no game job exists. Access denied (5) means one exists that
                // this caller cannot query, and it is treated as running.
                if(job.IsInvalid){int error=Marshal.GetLastWin32Error();if(error==2)return false;if(error==5)return true;throw new Win32Exception(error);}
                return HasActiveProcess(job);
            }
        }
        public static SafeFileHandle TrackGameProcess(IntPtr process){
            IntPtr descriptor;
            if(!ConvertStringSecurityDescriptorToSecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;AU)",1,out descriptor,IntPtr.Zero)) throw new Win32Exception();
            try{
                SecurityAttributes attributes=new SecurityAttributes{length=Marshal.SizeOf(typeof(SecurityAttributes)),descriptor=descriptor};
                // A job with this name that already exists is opened rather than replaced, which
                // is why active processes are checked next.
                SafeFileHandle value=CreateJobObject(ref attributes,@"Global\ElviDex.ProductV1.GameJob");
                try{
                    if(value.IsInvalid) throw new Win32Exception();
                    if(HasActiveProcess(value)) throw new InvalidOperationException("游戏正在运行，请先关闭当前游戏。");
                    // Kill-on-close is set before the process is assigned, so the game cannot
                    // outlive a launcher that dies before the job is retained.
                    ProtectPendingGame(value,true);
                    if(!AssignProcessToJobObject(value,process)) throw new Win32Exception();
                    return value;
                }catch{value.Dispose();throw;}
            }finally{LocalFree(descriptor);}
        }
        public static bool Running(string kind){
            bool exists;
            // The probe may create the mutex itself; disposing it at once releases it again. Game
            // also counts as running while its job has live processes.
            using(Create(kind,out exists))return exists||kind=="Game"&&GameJobRunning();
        }
        public static ProcessInstance TryEnter(string kind){
            string env="ELVIDEX_INSTANCE_"+kind.ToUpperInvariant();
            string token=Environment.GetEnvironmentVariable(env);
            // Clearing the variable stops processes started later from inheriting a token that has
            // already been used.
            Environment.SetEnvironmentVariable(env,null);
            if(!String.IsNullOrEmpty(token)) return Adopt(kind,token);
            bool exists;
            SafeWaitHandle value=Create(kind,out exists);
            if(exists){value.Dispose();return null;}
            try{
                // For example, starting Game while Update holds its mutex makes Running("Update")
                // see exists as true, so this returns null and drops the new handle.
                if(kind=="Game"&&(GameJobRunning()||Running("Update"))||kind=="Update"&&Running("Game")){value.Dispose();return null;}
            }catch{value.Dispose();throw;}
            return new ProcessInstance(kind,value);
        }
        static ProcessInstance Adopt(string kind,string token){
            string[] parts=token.Split(':');int parent;long start;Guid token2;
            // The token has the form pid:starttime:guid written by PrepareChild; any malformed
            // part yields null.
            if(parts.Length!=3||!Int32.TryParse(parts[0],out parent)||!Int64.TryParse(parts[1],out start)||!Guid.TryParseExact(parts[2],"N",out token2)) return null;
            // Verify the actual parent process before opening the instance mutex.
            ProcessInfo info=new ProcessInfo();int used;
            // The claimed parent must equal the real parent id reported by the kernel.
            using(Process current=Process.GetCurrentProcess())if(NtQueryInformationProcess(current.Handle,0,ref info,Marshal.SizeOf(typeof(ProcessInfo)),out used)!=0||info.parent.ToInt64()!=parent)return null;
            try{
                using(Process owner=Process.GetProcessById(parent))
                using(EventWaitHandle adopted=EventWaitHandle.OpenExisting(@"Local\ElviDex.ProductV1.Adopt."+parts[2])){
                    // Comparing start times rejects a reused process id.
                    if(owner.HasExited||owner.StartTime.ToFileTimeUtc()!=start)return null;
                    // Only synchronize access is requested; holding any handle keeps the named
                    // mutex alive.
                    SafeWaitHandle handle=OpenMutex(0x00100000,false,Name(kind));
                    if(handle.IsInvalid){handle.Dispose();return null;}
                    // Checking again after the open narrows the window in which the parent exits
                    // between steps.
                    if(owner.HasExited){handle.Dispose();return null;}
                    // Setting the event lets the parent's ChildAdopted see the handover.
                    adopted.Set();return new ProcessInstance(kind,handle);
                }
            }catch(ArgumentException){return null;}catch(WaitHandleCannotBeOpenedException){return null;}catch(InvalidOperationException){return null;}
        }
        public void PrepareChild(ProcessStartInfo start){
            if(adopted!=null)previousAdoptions.Add(adopted);
            string token=Guid.NewGuid().ToString("N");
            adopted=new EventWaitHandle(false,EventResetMode.ManualReset,@"Local\ElviDex.ProductV1.Adopt."+token);
            // The start time is written as a UTC file time, the same form Adopt compares against.
            using(Process me=Process.GetCurrentProcess())start.EnvironmentVariables["ELVIDEX_INSTANCE_"+kind.ToUpperInvariant()]=me.Id+":"+me.StartTime.ToFileTimeUtc()+":"+token;
        }
        /// <summary>
        /// A zero timeout polls without blocking, and because the event is manual-reset it stays
        /// true once set.
        /// </summary>
        public bool ChildAdopted{get{return adopted!=null&&adopted.WaitOne(0);}}
        static string ActivationName(IntPtr pid,IntPtr nonce){return @"Local\ElviDex.ProductV1.Activate."+pid.ToInt64()+"."+nonce.ToInt64();}
        public static bool ActivateExisting(){
            // The nonce is masked to a non-negative value; together with the pid it names the
            // reply event.
            IntPtr pid=new IntPtr(Process.GetCurrentProcess().Id),nonce=new IntPtr(Guid.NewGuid().GetHashCode()&int.MaxValue);
            using(EventWaitHandle ready=new EventWaitHandle(false,EventResetMode.AutoReset,ActivationName(pid,nonce))){
                // The event exists before the broadcast to all top-level windows (0xffff) goes
                // out, so a receiver's ActivateWindow can open it using pid and nonce from the
                // message parameters.
                PostMessage(new IntPtr(0xffff),ActivateMessage,pid,nonce);
                // True only if some receiver signals within 1.5 seconds.
                return ready.WaitOne(1500);
            }
        }
        public static void ActivateWindow(IntPtr window,IntPtr pid,IntPtr nonce){
            // 9 restores a minimised window before it is brought forward.
            if(IsIconic(window)) ShowWindow(window,9);
            // The last active popup is preferred so an open dialog receives focus instead of its
            // owner.
            IntPtr popup=GetLastActivePopup(window);
            SetForegroundWindow(popup==IntPtr.Zero?window:popup);
            try{
                // If the sender has already given up and closed its event, opening fails and the
                // failure is ignored.
                using(EventWaitHandle ready=EventWaitHandle.OpenExisting(ActivationName(pid,nonce))){ready.Set();}
            }catch(WaitHandleCannotBeOpenedException){}
        }
        public void Dispose(){
            // Earlier adoption events are released first, then the current one, then the mutex
            // handle; the null assignments make repeated calls harmless.
            foreach(EventWaitHandle item in previousAdoptions)item.Dispose();
            previousAdoptions.Clear();
            if(adopted!=null){adopted.Dispose();adopted=null;}
            if(handle!=null){handle.Dispose();handle=null;}
        }
    }
}
