/*
 * Runs the launcher's self-checks in one pass and throws on the first failed assertion, with a
 * message naming the check. Work happens in a fresh directory next to the executable, which the
 * finally block deletes. test-results.txt is removed at the start and written only after every
 * check passes, so its presence marks a full pass of this run. Checks cover path confinement,
 * update decisions, settings and translation, the packaged catalog, ZIP extraction and repeated
 * state saves.
 */
using System;
using System.IO;
using System.Linq;

namespace DalriVan
{
    public static class Tests
    {
        /// <summary>
        /// The name follows "FAIL: " in the exception message.
        /// </summary>
        static void Assert(bool b, string name)
        {
            if (!b)
                throw new Exception("FAIL: " + name);
        }

        public static void Run()
        {
            // A results file from an earlier run goes first, so only this run can leave one.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results.txt"));
            // Each test process owns its own directory, so a fixed temp
            // directory cannot be removed by another instance.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                       "DRAVOLIA-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // A relative entry must stay under root. Each bad value (parent escape, rooted
                // path, drive path, alternate data stream name) counts as blocked only if SafePath
                // throws.
                Assert(Updater.SafePath(root, "Game/Game.exe").StartsWith(root), "valid path");
                foreach (string bad in new[] { "../escape.exe", "/escape.exe",
                                               "C:\\escape.exe", "file.exe:stream" })
                {
                    bool blocked = false;
                    // Any exception type counts as blocked.
                    try { Updater.SafePath(root, bad); }
                    catch { blocked = true; }
                    Assert(blocked, "block " + bad);
                }
                // A well-formed manifest with a 64-character hash; if Validate rejects it, the
                // exception ends the run.
                var valid = new Manifest
                {
                    version = "1.2.0",
                    url = "https://example.org/game.zip",
                    sha256 = new string('a', 64),
                    size = 100,
                    executable = "Game.exe",
                };
                Updater.Validate(valid);
                // A higher manifest version is an update and a lower one is refused. At an equal
                // version, a different executable or package hash still counts as newer, while a
                // full match does not.
                Assert(Updater.Newer(valid, new Installed { version = "1.1.0" }), "new version");
                Assert(!Updater.Newer(valid, new Installed { version = "1.3.0" }), "prevent downgrade");
                Assert(Updater.Newer(valid, new Installed { version = "1.2.0", executable = "OldGame.exe" }),
                       "same version executable rename");
                Assert(Updater.Newer(valid, new Installed { version = "1.2.0", executable = "Game.exe", sha256 = new string('b', 64) }),
                       "same version changed package");
                Assert(!Updater.Newer(valid, new Installed { version = "1.2.0", executable = "Game.exe", sha256 = valid.sha256 }),
                       "identical package stays current");
                // Exceptions from these checks end the run the same way as a failed Assert.
                LauncherUpdate.Test(root);
                AccountTests.Run();
                // English is the default both for a new Settings and when deserialized JSON omits
                // language.
                Assert(new Settings().language == "en", "English is the default language");
                Assert(Storage.Json.Deserialize<Settings>("{\"theme\":\"Ember\"}").language == "en",
                       "existing settings default to English");
                string languages = Path.Combine(root, "language.json");
                Storage.Save(languages, new Settings { language = "th" });
                Assert(Storage.Read(languages, new Settings()).language == "th", "language preference round trip");
                // AppLanguage.Language is shared state, so the sequence ends by setting it back to
                // English.
                AppLanguage.Language = "en";
                Assert(AppLanguage.T("การตั้งค่า") == "Settings", "English settings label");
                Assert(AppLanguage.T("กำลังดาวน์โหลด  25%") == "Downloading  25%", "English progress label");
                AppLanguage.Language = "th";
                Assert(AppLanguage.T("การตั้งค่า") == "การตั้งค่า", "Thai settings label");
                AppLanguage.Language = "en";
                // The catalog and the cover and badge files are read from beside the executable,
                // so these checks cover what was shipped with the build.
                string catalogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json");
                var catalog = Storage.Json.Deserialize<System.Collections.Generic.List<Game>>(File.ReadAllText(catalogPath));
                Game grilled = catalog.Single(g => g.id == "ptvfood");
                Assert(catalog[0].id == "ptvfood" && grilled.playTicket && grilled.access == "vip",
                       "Grilled Squid is first and uses per-game play tickets");
                Assert(grilled.newBadge == "assets/new-gold.png" && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, grilled.cover)),
                       "Grilled Squid cover and NEW badge packaged");
                Assert(String.IsNullOrEmpty(catalog.Single(g => g.id == "ptvup").newBadge), "PTVUP NEW badge removed");
                Game dravoliaRunner = catalog.Single(g => g.id == "ptvrunner");
                Assert(dravoliaRunner.placeId == "71880688656931" && dravoliaRunner.category == "Roblox",
                       "DRAVOLIARunner targets the correct map");
                // Https is called only for its check; an exception from it ends the run without a
                // results file.
                Updater.Https(dravoliaRunner.companionManifestUrl);
                Assert(dravoliaRunner.companionManifestUrl.EndsWith("/ptvrunner-bridge.json"),
                       "DRAVOLIARunner companion is updateable");
                Assert(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dravoliaRunner.cover)),
                       "DRAVOLIARunner cover packaged");
                Assert(dravoliaRunner.universeId == "10771728798",
                       "DRAVOLIARunner uses the actual Roblox cover");
                Assert(dravoliaRunner.newBadge == "assets/new-gold.png" &&
                       File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dravoliaRunner.newBadge)),
                       "Gold NEW artwork packaged");
                Game acornRush = catalog.Single(g => g.id == "ptvegg");
                Updater.Https(acornRush.manifestUrl);
                Assert(acornRush.category == "Unity" &&
                       acornRush.manifestUrl.EndsWith("/ptvegg.json") &&
                       File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, acornRush.cover)),
                       "Acorn Rush listed with its packaged cover");

                // A malicious package may include a parent-directory entry;
                // Extract must reject it.
                string malicious = Path.Combine(root, "bad.zip");
                // The inner using disposes the writer before the archive, so the entry's bytes are
                // flushed before the archive is finalized.
                using (System.IO.Compression.ZipArchive zip =
                       System.IO.Compression.ZipFile.Open(malicious, System.IO.Compression.ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("../escape.txt").Open()))
                    writer.Write("bad");
                bool rejected = false;
                // Extract must throw for the "../" entry; any exception counts.
                try { Updater.Extract(malicious, Path.Combine(root, "out"), System.Threading.CancellationToken.None); }
                catch { rejected = true; }
                Assert(rejected, "zip traversal");

                string valid_zip = Path.Combine(root, "good.zip");
                using (System.IO.Compression.ZipArchive zip =
                       System.IO.Compression.ZipFile.Open(valid_zip, System.IO.Compression.ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("Game/Data.txt").Open()))
                    writer.Write("ok");
                // A nested entry must land at root\ok\Game\Data.txt.
                Updater.Extract(valid_zip, Path.Combine(root, "ok"), System.Threading.CancellationToken.None);
                Assert(File.ReadAllText(Path.Combine(root, "ok", "Game", "Data.txt")) == "ok",
                       "valid extraction");

                // Repeated replacements of the same state file.
                string state = Path.Combine(root, "state.json");
                // Two saves to the same path: the second must replace the first rather than fail
                // on an existing file.
                Storage.Save(state, new Installed { version = "1.0.0" });
                Storage.Save(state, new Installed { version = "2.0.0" });
                Assert(Storage.Read<Installed>(state, null).version == "2.0.0", "atomic state");
                // Reached only when every assertion above has passed.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results.txt"),
                    "PASS: safe paths, ZIP traversal rejection, extraction, versions, downgrade prevention, " +
                    "manifest validation, atomic state writes, launcher version policy, replacement, rollback, " +
                    "unexpected payload rejection.");
            }
            finally
            {
                // Runs on failure too, removing the per-run directory and everything created under
                // it.
                Directory.Delete(root, true);
            }
        }
    }
}
