/*
 * Tests of how the plug-in's configuration behaves at start and while running, all against one
 * host shared by the "Host" collection. They check which entries are server-synced, that edits to
 * the .cfg on disk are applied again, and that an unreadable file logs errors and changes nothing.
 * They also cover the version prompt, which resets or keeps settings and records the choice, the
 * removal of old folders and files, and the log filter for two shader messages. Small helpers look
 * up entries, read the log from a saved length, read private static flags and step frames until a
 * condition holds. Because the host is shared, several tests put files, entries or objects back in
 * finally blocks.
 */
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Artisan_Mastery;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Toggle = Artisan_Mastery.Artisan_MasteryPlugin.Toggle;

namespace Tests
{
    /// <summary>Start and configuration jobs: sync, live reload, the version prompt, old-file cleanup and the shader log filter.</summary>
    [Collection("Host")]
    public class ConfigTests
    {
        /// <summary>
        /// Shared host: it gives the running plug-in, its main .cfg path and the frame stepping
        /// that every test here relies on.
        /// </summary>
        private readonly HostFixture _host;

        public ConfigTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Single throws when no entry, or more than one, matches the section and key, so a renamed
        /// key fails at the lookup instead of yielding null.
        /// </summary>
        private ConfigEntryBase Entry(string section, string key) =>
            _host.Host.Plugin.Config.Single(p => p.Key.Section == section && p.Key.Key == key).Value;

        private static string LogFile => Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");

        /// <summary>
        /// The internal record file where the version prompt's decision and handled version are
        /// written.
        /// </summary>
        private static string InternalCfg =>
            Path.Combine(BepInEx.Paths.ConfigPath, "SolvaVio", "Internal", "Artisan_Mastery_Internal.cfg");

        /// <summary>What the disk log listener wrote after the given length of LogOutput.log.</summary>
        private static string LogSince(long start)
        {
            // FileShare.ReadWrite is needed because the disk log listener keeps the file open for
            // writing, and a stricter share mode would fail to open it.
            using var log = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Skipping to the saved length reads only what was appended since then. For example, a
            // start of 1000 returns bytes from offset 1000 to the end.
            log.Seek(start, SeekOrigin.Begin);
            return new StreamReader(log).ReadToEnd();
        }

        /// <summary>
        /// Reads a private static field with a null target, and the cast throws if the field is not
        /// a bool.
        /// </summary>
        private static bool RandomSpeakFlag(string field) => (bool)AccessTools.Field(typeof(RandomSpeakShip), field).GetValue(null);

        /// <summary>Steps frames until the condition holds: the file watcher's events come from another thread.</summary>
        private void StepUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Stops as soon as the condition holds or ten seconds pass. A timeout returns
            // silently, so the assertions after each call report the failure.
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                _host.Host.Step();
                // The short sleep gives the watcher's thread time to deliver its event between
                // frames.
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void ConfigHelperEntriesAreSyncedAndLockConfigurationLocksThem()
        {
            // The plug-in keeps its ConfigSync in a private static field, read here by reflection.
            var sync = (ConfigSync)AccessTools.Field(typeof(Artisan_MasteryPlugin), "ConfigSync").GetValue(null);
            Assert.Equal(("Artisan_Mastery", "1.0.2", "1.0.2"), (sync.DisplayName, sync.CurrentVersion, sync.MinimumRequiredVersion));

            // Each of these five entries must have the server-sync suffix in its description and
            // be registered as synchronized. The key is the assertion message.
            foreach (var (section, key) in new[]
                     {
                         ("General", "Lock Configuration"), ("Ship - Upgrades", "Enable Upgrade Removal"), ("Ship - Upgrades", "Enable Ship Parrot"),
                         ("Ship - Upgrades", "Enable Ship Announcer"), ("Ship - Upgrades", "Enable Cannon Owner"),
                     })
            {
                ConfigEntryBase entry = Entry(section, key);
                Assert.EndsWith(" [Synced with Server]", entry.Description.Description);
                Assert.True(sync.AllConfigs.Single(c => c.BaseConfig == entry).SynchronizedConfig, key);
            }
            // Same instance: the lock entry is the one ConfigSync uses to lock configuration.
            Assert.Same(Entry("General", "Lock Configuration"), sync.LockingConfig.BaseConfig);

            // This entry stays local: it is neither registered with ConfigSync nor marked in its
            // description.
            ConfigEntryBase generated = Entry("General", "Enable Generated Configs");
            Assert.DoesNotContain(sync.AllConfigs, c => c.BaseConfig == generated);
            Assert.DoesNotContain("Synced with Server", generated.Description.Description);
        }

        [Fact]
        public void EditingTheCfgOnDiskReappliesRemovalParrotAndAnnouncer()
        {
            GameObject shown = new GameObject("RemoveButton");
            shown.AddComponent<ShipUpgradeRemoveButton>();
            // A second button whose object is inactive from the start, so the later On check shows
            // that reapplying reaches inactive objects too.
            GameObject hidden = new GameObject("RemoveButtonHidden");
            hidden.SetActive(false);
            hidden.AddComponent<ShipUpgradeRemoveButton>();
            // Kept to restore the file for the following tests.
            string original = File.ReadAllText(_host.ConfigPath);
            // The watcher keeps running through a collection, as in the game.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try
            {
                // Each Replace needs the exact "= On" line in the file. If one is missing the text
                // is unchanged, no reload happens, and the wait below times out.
                File.WriteAllText(_host.ConfigPath, original
                    .Replace("Enable Upgrade Removal = On", "Enable Upgrade Removal = Off")
                    .Replace("Enable Ship Parrot = On", "Enable Ship Parrot = Off")
                    .Replace("Enable Ship Announcer = On", "Enable Ship Announcer = Off"));
                // Waits only on the removal flag. The parrot and announcer flags are expected to
                // change in the same reload.
                StepUntil(() => !ShipUpgradeRemoveButton.RemoveFeatureEnabled);
                Assert.False(ShipUpgradeRemoveButton.RemoveFeatureEnabled);
                Assert.False(shown.activeSelf);
                Assert.False(RandomSpeakFlag("_parrotEnabled"));
                Assert.False(RandomSpeakFlag("_announcerEnabled"));

                // Writing the original text back both re-enables the features and leaves the file
                // as other tests expect.
                File.WriteAllText(_host.ConfigPath, original);
                StepUntil(() => ShipUpgradeRemoveButton.RemoveFeatureEnabled);
                Assert.True(shown.activeSelf);
                Assert.True(hidden.activeSelf);
                Assert.True(RandomSpeakFlag("_parrotEnabled"));
                Assert.True(RandomSpeakFlag("_announcerEnabled"));
            }
            finally
            {
                // Destroy takes effect at the end of a frame, hence the Step after it.
                UnityEngine.Object.Destroy(shown);
                UnityEngine.Object.Destroy(hidden);
                _host.Host.Step();
            }
        }

        [Fact]
        public void UnreadableCfgLogsTwoErrorsAndChangesNothing()
        {
            string original = File.ReadAllText(_host.ConfigPath);
            // The length is measured before any write, so only errors from this test are searched.
            long logStart = new FileInfo(LogFile).Length;
            // A local function, so each call reads the log again as it grows.
            string NewLog() => LogSince(logStart);

            // Another program holds the file open for writing and edits it: the plug-in can't read it back.
            using (var locked = new FileStream(_host.ConfigPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                void Write(string text)
                {
                    // Truncating first means shorter text leaves no tail of the old content.
                    locked.SetLength(0);
                    locked.Write(Encoding.UTF8.GetBytes(text));
                    locked.Flush();
                }

                // The watcher sees a change but cannot read the file, which is held with
                // FileShare.None.
                Write(original.Replace("Enable Upgrade Removal = On", "Enable Upgrade Removal = Off"));
                StepUntil(() => NewLog().Contains("Please check your config entries"));
                string log = NewLog();
                Assert.Contains("[Error  :Artisan_Mastery] There was an issue loading your Solrirex.Artisan_Mastery.cfg", log);
                Assert.Contains("[Error  :Artisan_Mastery] Please check your config entries for spelling and format!", log);
                // Both the static flag and the entry keep On, so the failed read changed nothing.
                Assert.True(ShipUpgradeRemoveButton.RemoveFeatureEnabled);
                Assert.Equal(Toggle.On, Entry("Ship - Upgrades", "Enable Upgrade Removal").BoxedValue);
                // The original text is written back while the file is still held, so its content
                // is unchanged when the handle closes.
                Write(original);
            }
            // Gives the watcher frames to handle the change seen when the handle is released.
            _host.Host.Step(5);
        }

        [Fact]
        public void VersionPromptAtMainMenuResetsOrKeepsAndIsRecorded()
        {
            // FindObjectsOfTypeAll also finds inactive objects. Single requires exactly one popup.
            UnifiedPopup popup = Resources.FindObjectsOfTypeAll<UnifiedPopup>().Single();
            // Counts the popup's private stack by reflection, taken as a non-generic ICollection.
            int Pushed() => ((System.Collections.ICollection)AccessTools.Field(typeof(UnifiedPopup), "popupStack").GetValue(popup)).Count;
            Button Button(string name) => popup.transform.Find(name).GetComponent<Button>();
            ConfigEntryBase cannonOwner = Entry("Ship - Upgrades", "Enable Cannon Owner");

            // No internal record at the first start: the main menu's frames pushed the prompt once.
            _host.Host.Step(5);
            Assert.Equal(1, Pushed());
            Assert.Equal("<color=#FFC654>Artisan Mastery Updated</color>", popup.transform.Find("Header").GetComponent<TextMeshProUGUI>().text);

            // YES resets every changed entry to its default and records the decision.
            cannonOwner.BoxedValue = Toggle.On;
            // The left button is the reset choice.
            Button("ButtonLeft").onClick.Invoke();
            Assert.Equal(Toggle.Off, cannonOwner.BoxedValue);
            // The reset is saved to the main .cfg, not only changed in memory.
            Assert.Contains("Enable Cannon Owner = Off", File.ReadAllText(_host.ConfigPath));
            string record = File.ReadAllText(InternalCfg);
            Assert.Contains("LastDecision = ResetToDefaults", record);
            Assert.Contains("LastHandledVersion = 1.0.2", record);
            _host.Host.Step(5);
            Assert.False(UnifiedPopup.IsVisible());

            // A restart with an older version recorded brings the prompt back; NO keeps the values.
            File.WriteAllText(InternalCfg, record.Replace("LastHandledVersion = 1.0.2", "LastHandledVersion = 1.0.1"));
            ((ConfigFile)AccessTools.Field(typeof(ConfigVersionManager), "_internalConfig").GetValue(null)).Reload();
            _host.Host.Step(5);
            Assert.Equal(1, Pushed());
            cannonOwner.BoxedValue = Toggle.On;
            try
            {
                // The right button keeps the current values.
                Button("ButtonRight").onClick.Invoke();
                Assert.Equal(Toggle.On, cannonOwner.BoxedValue);
                record = File.ReadAllText(InternalCfg);
                Assert.Contains("LastDecision = KeepCurrentSettings", record);
                Assert.Contains("LastHandledVersion = 1.0.2", record);
                _host.Host.Step(5);
                // After the choice the stack is empty, so the prompt is not pushed again.
                Assert.Equal(0, Pushed());
            }
            finally
            {
                // Puts back the default Off that other tests expect.
                cannonOwner.BoxedValue = Toggle.Off;
            }
        }

        [Fact]
        public void OldFilesAreRemovedAtStartAndOthersStay()
        {
            string config = BepInEx.Paths.ConfigPath;
            string[] oldFolders =
            {
                Path.Combine(config, "SolvaVioTranslations"),
                Path.Combine(config, "SolvaVio", "Translations", "Historical_Heritage"),
                Path.Combine(config, "SolvaVio", "Translations", "Eternal_Legends"),
            };
            string[] oldFiles =
            {
                Path.Combine(config, "SolvaVio", "Internal", "Eternal_Legends_Internal.cfg"),
                Path.Combine(config, "SolvaVio", "Internal", "Historical_Heritage_Internal.cfg"),
            };
            string other = Path.Combine(config, "SolvaVio", "Translations", "Other", "English.yml");
            foreach (string folder in oldFolders)
            {
                Directory.CreateDirectory(folder);
                // Each old folder gets a file, so the cleanup must delete folders with content.
                File.WriteAllText(Path.Combine(folder, "English.yml"), "key: text");
            }
            // The "Other" file is created next to the old ones and must survive the cleanup.
            foreach (string file in oldFiles.Append(other))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "[Version]");
            }

            // What the plug-in's Awake runs first at start.
            OldFilesCleanup.Run();

            // Every listed old folder and file is gone, while the plug-in's own internal record
            // and main .cfg remain.
            Assert.All(oldFolders, folder => Assert.False(Directory.Exists(folder), folder));
            Assert.All(oldFiles, file => Assert.False(File.Exists(file), file));
            Assert.True(File.Exists(other));
            Assert.True(File.Exists(InternalCfg));
            Assert.True(File.Exists(_host.ConfigPath));
            // Deletes only the folder this test created. Its parent folders are left.
            Directory.Delete(Path.GetDirectoryName(other), true);
        }

        [Fact]
        public void ShaderDataMessagesAreDroppedFromConsoleAndLogFile()
        {
            long logStart = new FileInfo(LogFile).Length;
            var console = new StringWriter();
            TextWriter stdout = System.Console.Out;
            // Capturing the console lets the test check what the console listener wrote. The real
            // writer is put back in finally.
            System.Console.SetOut(console);
            try
            {
                Debug.Log("Failed to find expected binary shader data in 'Custom/ShadowBlob'");
                Debug.Log("Failed to find expected binary shader data in 'Custom/WaterMask'");
                Debug.Log("Failed to find expected binary shader data in 'Custom/Other'");
            }
            finally
            {
                System.Console.SetOut(stdout);
            }
            string disk = LogSince(logStart);

            // The same rules hold for the console and the disk log: the two named shaders are
            // dropped and any other shader message passes.
            foreach (string output in new[] { console.ToString(), disk })
            {
                Assert.DoesNotContain("Custom/ShadowBlob", output);
                Assert.DoesNotContain("Custom/WaterMask", output);
                // The message that passes keeps its level and source prefix.
                Assert.Contains("[Info   : Unity Log] Failed to find expected binary shader data in 'Custom/Other'", output);
            }
        }
    }
}
