/*
 * After the shared host has booted, checks that the plug-in wrote its config with the General and
 * Ship - Upgrades sections, registered the ship_upgrades_reset console command, and applied its
 * Harmony patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Tests
{
    [Collection("Host")]
    public class StartTests
    {
        private readonly HostFixture _host;

        public StartTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void AwakeBindsConfigRegistersCommandAndAppliesPatches()
        {
            string cfg = File.ReadAllText(_host.ConfigPath);
            Assert.Contains("[General]", cfg);
            Assert.Contains("Lock Configuration = On", cfg);
            Assert.Contains("[Ship - Upgrades]", cfg);
            Assert.Contains("Enable Upgrade Removal = On", cfg);

            Assert.True(Terminal.commands.ContainsKey("ship_upgrades_reset"));

            const string guid = "Solrirex.Artisan_Mastery";
            // Patches are found by their owner id, which is the plug-in's Harmony id.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "Awake")).Postfixes, p => p.owner == guid);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Ship), "Awake")).Postfixes, p => p.owner == guid);
            // Counts every patched method that has a patch owned by the plug-in; more than 40 must
            // exist.
            Assert.True(Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(guid)) > 40);
        }
    }
}
