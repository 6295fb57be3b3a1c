using System;
using System.IO;
using ElviDex.StandIn;
using Xunit;

/// <summary>The central stand-in, started once in the test process on its usual ports, with the seeded data file.</summary>
public sealed class CentralHost : IDisposable
{
    public readonly Central Service = new Central(Path.Combine(Programs.Out, "central", "central-data.json"));
    static CentralHost()
    {
        // The desktop's forms run in this process: its data root and the Win32 stand-in's state
        // live in folders of their own.
        Environment.SetEnvironmentVariable("ELVIDEX_CLIENT_DATA_ROOT", Temp.Folder());
        Environment.SetEnvironmentVariable("ELVIDEX_WIN32_ROOT", Temp.Folder());
    }
    public CentralHost() { Service.Start(); }
    public void Dispose() { Service.Dispose(); }
}

[CollectionDefinition("central")]
public sealed class CentralCollection : ICollectionFixture<CentralHost> { }
