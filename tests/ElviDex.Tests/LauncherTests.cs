extern alias boxstart;
extern alias gamehost;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;
using DesktopReleaseState = boxstart::ElviDex.Release.DesktopReleaseState;
using BoxStart = boxstart::ElviDex.Release.BoxStart;
using Updater = gamehost::DalriVan.Updater;

public class LauncherReleaseRules
{
    [Fact]
    public void FailedReleasesAreSkippedAndTheRollbackTargetMoves()
    {
        var root = Temp.Folder();
        var state = DesktopReleaseState.Load(root);
        // With no saved state file, the good release is "bundled".
        Assert.Equal("bundled", state.good);
        // Hashes are 64 characters, the length of a hex SHA-256 digest; ValidHash refuses a
        // path-like value such as "../x".
        string a = new string('a', 64), b = new string('b', 64);
        state.RecordSuccess(a, 1);
        state.RecordSuccess(b, 2);
        Assert.Equal(b, state.good);
        // Each success moves the earlier good release to previous, the rollback target.
        Assert.Equal(a, state.previous);
        state.RecordFailure(b, 2);
        Assert.True(state.HasFailed(b, 2));
        // A failure is tied to both hash and revision, so the same hash at revision 3 counts as
        // not failed.
        Assert.False(state.HasFailed(b, 3));
        Assert.True(state.HasFailedFallback(b, 1));
        state.RecordFailure("bundled", 0);
        // A failure recorded for the bundled desktop does not stick, so there is still something
        // to start.
        Assert.False(state.HasFailed("bundled", 0));
        state.RejectPackage(a);
        // After Save and Load, rejections and failures must still be there.
        state.Save(root);
        var again = DesktopReleaseState.Load(root);
        Assert.True(again.HasRejectedPackage(a));
        Assert.True(again.HasFailed(b, 2));
        again.AllowAfterRepair(b, 2);
        Assert.False(again.HasFailed(b, 2));
        Assert.False(DesktopReleaseState.ValidHash("../x"));
    }

    [Fact]
    public void AReleaseZipWithAFolderMemberIsRefused()
    {
        var zip = Path.Combine(Temp.Folder(), "release.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("sub/ElviDex.exe").Open())) writer.Write("x");
        // ReadMemberCrcs is private and static, so it is reached by reflection; its exception
        // arrives wrapped in TargetInvocationException.
        var read = typeof(BoxStart).GetMethod("ReadMemberCrcs", BindingFlags.NonPublic | BindingFlags.Static);
        var error = Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { zip }));
        Assert.IsType<InvalidDataException>(error.InnerException);
    }

    [Fact]
    public void SafePathRefusesAnEntryThatLeavesItsRoot()
    {
        var root = Temp.Folder();
        Assert.StartsWith(root, Updater.SafePath(root, "games/test.exe"));
        Assert.ThrowsAny<Exception>(() => Updater.SafePath(root, "../escape.exe"));
    }
}

static class Temp
{
    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "elvidex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
