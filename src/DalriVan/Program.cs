using System;
using System.IO;

namespace DalriVan
{
    /// <summary>DalriVan-Launcher.exe's start, in the order its parts need.</summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // LauncherUpdate.Test checks that a started launcher ends at once with this flag.
            if (args.Length > 0 && args[0] == "--update-exit-test") return 0;
            // Self-test, named as the desktop's --check-core: Tests.Run throws on a failed check.
            if (args.Length > 0 && args[0] == "--check-core") return SelfTest();
            // The update copy applies a downloaded launcher and restarts it; nothing else starts.
            if (LauncherUpdate.Handle(args)) return 0;
            var settings = Storage.Read<Settings>(Path.Combine(Storage.Root, "settings.json"), new Settings());
            AppLanguage.Language = AppLanguage.Normalize(settings.language);
            Run();
            return 0;
        }

        static int SelfTest()
        {
            try { Tests.Run(); return 0; }
            catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }

        /// <summary>The windows, in a method of their own so that the flags above never load WPF.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Run() { AccountGate.Run(new System.Windows.Application()); }
    }
}
