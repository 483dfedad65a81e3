using System.IO;
using Xunit;

namespace WishDragon.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsAfterItsItemsAndWritesEverySection()
        {
            Session.Start();
            var log = Session.StartLog;
            int loaded = log.IndexOf("WishDragon 0.1.9 loaded.");
            Assert.True(loaded > log.IndexOf("Seven star orbs registered."));
            Assert.True(loaded > log.IndexOf("Erase orb registered."));
            Assert.True(loaded > log.IndexOf("Chocolate bar registered."));
            Assert.True(log.IndexOf("Chocolate bar registered.") >= 0);
            Assert.DoesNotContain("[Error", log);

            var cfg = File.ReadAllText(Session.ConfigFile);
            foreach (var section in new[] { "Orbs", "Altar", "Dragon", "Wishes", "Abilities", "Ability Beam",
                                            "Ability Power Form", "Ability Erase Orb", "Ability Chocolate Beam" })
                Assert.Contains($"[{section}]", cfg);
            Assert.Contains("SummonPhrase = wake up chubuk", cfg);
        }
    }
}
