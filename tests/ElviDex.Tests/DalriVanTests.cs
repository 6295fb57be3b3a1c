extern alias dalrivan;
using System;
using System.IO;
using System.Linq;
using dalrivan::DalriVan;
using Xunit;

/// <summary>The DalriVan launcher's parts that need no WPF, under Mono.</summary>
public class DalriVanLauncherTests
{
    static string Package(params string[] names)
    {
        var folder = Temp.Folder();
        foreach (var name in names)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "new " + name);
        }
        return folder;
    }

    [Fact]
    public void SelfTestEntryPassesWithTheShippedCatalog()
    {
        using (var launcher = Programs.Start("dalrivan/DalriVan-Launcher.exe", "--check-core", Temp.Folder(), null, Temp.Folder()))
        {
            Assert.True(launcher.WaitForExit(120000));
            Assert.Equal(0, launcher.ExitCode);
        }
    }

    [Fact]
    public void LauncherUpdateReplacesTheKnownFilesAndRefusesAnyOther()
    {
        var target = Temp.Folder();
        File.WriteAllText(Path.Combine(target, "DalriVan-Launcher.exe"), "old");
        File.WriteAllText(Path.Combine(target, "catalog.json"), "old catalog");
        var refused = Assert.ThrowsAny<Exception>(() => LauncherUpdate.Apply(Package("DalriVan-Launcher.exe", "catalog.json", "evil.dll"), target));
        Assert.Contains("evil.dll", refused.Message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "DalriVan-Launcher.exe")));

        LauncherUpdate.Apply(Package("DalriVan-Launcher.exe", "catalog.json", "assets/ptvfood.png"), target);
        Assert.Equal("new DalriVan-Launcher.exe", File.ReadAllText(Path.Combine(target, "DalriVan-Launcher.exe")));
        Assert.Equal("new assets/ptvfood.png", File.ReadAllText(Path.Combine(target, "assets", "ptvfood.png")));
        var backup = Directory.GetDirectories(target, "launcher-backup-*").Single();
        Assert.Equal("old catalog", File.ReadAllText(Path.Combine(backup, "catalog.json")));
    }

    [Fact]
    public void ShippedCatalogRoutesOnlyTheRunnerMapToSignalMode()
    {
        var catalog = Storage.Json.Deserialize<System.Collections.Generic.List<Game>>(File.ReadAllText(Path.Combine(Programs.Out, "dalrivan", "catalog.json")));
        Assert.Equal(new[] { "ptvfood", "ptvup", "ptvrunner", "ptvegg" }, catalog.Select(g => g.id));
        Assert.All(catalog, g => Assert.True(File.Exists(Path.Combine(Programs.Out, "dalrivan", g.cover)), g.cover));
        Assert.True(GteRouting.SignalOnly(catalog.Single(g => g.id == "ptvrunner")));
        Assert.False(GteRouting.SignalOnly(catalog.Single(g => g.id == "ptvegg")));
        Assert.Equal("An HTTPS URL is required", Assert.ThrowsAny<Exception>(() => Updater.Validate(new Manifest { version = "1.0.0", url = "http://dalrivan.com/x.zip", sha256 = new string('a', 64), executable = "Game.exe", size = 1 })).Message);
    }
}
