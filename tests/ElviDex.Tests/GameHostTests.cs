using System.Web.Script.Serialization;
using Xunit;

public class GameHostJob
{
    /// <summary>
    /// The script sits inside double quotes in arguments, so it must not contain a double quote
    /// itself.
    /// </summary>
    static string Request(string script) => new JavaScriptSerializer().Serialize(new
    {
        executable = "/bin/sh", directory = "/tmp", arguments = "-c \"" + script + "\"", launchId = (string)null,
        environment = new System.Collections.Generic.Dictionary<string, string> { { "PATH", "/usr/bin:/bin" } }
    });

    [Fact]
    public void AGameStartsThroughTheHostWhichEndsWithItsExitCode()
    {
        using (var host = Programs.Start("GameHost.exe", "", Temp.Folder(), Request("exit 7")))
        {
            // The host prints STARTED once the game runs, then ends with the game's own code, here
            // 7.
            Assert.Equal("STARTED", host.StandardOutput.ReadLine());
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(7, host.ExitCode);
        }
    }

    [Fact]
    public void ASecondHostEndsWith17WhileTheFirstRuns()
    {
        var root = Temp.Folder();
        // Both hosts share one root. The second ends with 17 while "sleep 4" still runs, and the
        // first still ends with 0.
        using (var first = Programs.Start("GameHost.exe", "", root, Request("sleep 4")))
        {
            Assert.Equal("STARTED", first.StandardOutput.ReadLine());
            using (var second = Programs.Start("GameHost.exe", "", root, Request("exit 0")))
            {
                Assert.True(second.WaitForExit(30000));
                Assert.Equal(17, second.ExitCode);
            }
            Assert.True(first.WaitForExit(30000));
            Assert.Equal(0, first.ExitCode);
        }
    }
}
