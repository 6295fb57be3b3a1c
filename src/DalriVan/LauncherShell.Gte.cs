using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalriVan
{
    /// <summary>The Game To Earn preset members that the page and the engine hooks call.</summary>
    public partial class LauncherShell
    {
        /// <summary>Signal-only when the Roblox game's routing says so: gifts are counted but send no keys.</summary>
        bool GteSignalOnly { get { return GteRouting.SignalOnly(games == null ? null : games.FirstOrDefault(IsRobloxGame)); } }

        Dictionary<string, object> GtePreset { get { return gtePresets[gteIdx]; } }

        /// <summary>Loads the presets and the state once; the engine token is made here the first time.</summary>
        void GteEnsureLoaded()
        {
            if (gtePresets != null) return;
            gtePresets = GteData.LoadPresets();
            if (gtePresets == null || gtePresets.Count == 0) gtePresets = new List<Dictionary<string, object>> { GteData.NewPreset("Preset 1") };
            gteState = GteData.LoadState() ?? new Dictionary<string, object>();
            if (string.IsNullOrEmpty(GteData.Str(gteState, "token", ""))) gteState["token"] = Guid.NewGuid().ToString("N");
            GteSelect(Math.Max(0, Math.Min(gtePresets.Count - 1, GteData.Int(gteState, "preset", 0))));
            GteVoice.Voice = GteData.Str(gteState, "voice", "off");
            // The presets are pulled from the cloud now and every five minutes.
            gteCloudTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            gteCloudTimer.Tick += delegate { GteCloudPull(); };
            gteCloudTimer.Start();
            GteCloudPull();
        }

        /// <summary>Selects a preset: its gift_map becomes the editable rows, and the choice is kept in the state.</summary>
        void GteSelect(int index)
        {
            gteIdx = index;
            gteState["preset"] = index;
            gteRows = new List<GteRow>();
            var map = GteData.Sub(GtePreset, "gift_map");
            foreach (var entry in map)
            {
                var row = entry.Value as Dictionary<string, object>;
                gteRows.Add(row == null ? new GteRow { name = entry.Key, key = Convert.ToString(entry.Value, CultureInfo.InvariantCulture) }
                    : new GteRow { name = entry.Key, key = GteData.Str(row, "key", ""), win = GteData.Bool(row, "win", false), delta = GteData.Int(row, "delta", 0) });
            }
        }

        /// <summary>Writes the rows back into the selected preset's gift_map.</summary>
        void GteFlush()
        {
            if (gteRows == null || gteIdx < 0) return;
            var map = new Dictionary<string, object>();
            foreach (var row in gteRows.Where(r => !string.IsNullOrWhiteSpace(r.name)))
                map[row.name] = new Dictionary<string, object> { { "key", row.key ?? "" }, { "win", row.win }, { "delta", row.delta } };
            GtePreset["gift_map"] = map;
        }

        /// <summary>Saves the presets and the state; the cloud copy follows.</summary>
        void GteSave(bool quiet)
        {
            GteFlush();
            GteData.Save(gtePresets, gteState);
            gteDirty = false;
            if (!quiet) GteAddLog(AppLanguage.T("บันทึกแล้ว"), "#48DDAC", "cmd");
            // The cloud copy follows a few seconds after the last save.
            if (gteCloudPush == null) { gteCloudPush = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) }; gteCloudPush.Tick += delegate { gteCloudPush.Stop(); GteCloudPush(); }; }
            gteCloudPush.Stop(); gteCloudPush.Start();
        }

        /// <summary>The viewer an engine event names: its display name, else @viewer.</summary>
        static string Who(Dictionary<string, object> e)
        {
            var name = GteData.Str(e, "name", "");
            return name != "" ? name : "@" + GteData.Str(e, "viewer", "");
        }

        static DateTime GteTime(string value)
        {
            DateTime time;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time) ? time : DateTime.MinValue;
        }
    }
}
