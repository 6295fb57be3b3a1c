using System.IO;
using Xunit;

public class DesktopSelfCheck
{
    [Fact]
    public void CheckCoreInstallsTheLocalProbeAndEndsWithZero()
    {
        var data = Temp.Folder();
        using (var desktop = Programs.Start("ElviDex.exe", "--check-core", Temp.Folder(), null, data))
        {
            Assert.True(desktop.WaitForExit(60000));
            Assert.Equal(0, desktop.ExitCode);
        }
        // The probe may sit at any depth under the data folder given to the program.
        Assert.NotEmpty(Directory.GetFiles(data, "Probe.exe", SearchOption.AllDirectories));
    }
}
