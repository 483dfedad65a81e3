/*
 * Covers plugin start-up and its side effects. It checks that the items are registered before the
 * load message and that the config file gets all its sections. It also checks that orbs are kept
 * out of the shop and that the orb map marker takes the star colour.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WishDragon.Tests
{
    public class PluginTests
    {
        [Fact]
        public void PluginLoadsAfterItsItemsAndWritesEverySection()
        {
            Session.Start();
            var log = Session.StartLog;
            int loaded = log.IndexOf("WishDragon 0.1.9 loaded.");
            foreach (var line in new[] { "Seven star orbs registered.", "Erase orb registered.", "Chocolate bar registered." })
                Assert.InRange(log.IndexOf(line), 0, loaded);
            Assert.DoesNotContain("[Error", log);

            var cfg = File.ReadAllText(Session.ConfigFile);
            foreach (var section in new[] { "Orbs", "Altar", "Dragon", "Wishes", "Abilities", "Ability Beam",
                                            "Ability Power Form", "Ability Erase Orb", "Ability Chocolate Beam" })
                Assert.Contains($"[{section}]", cfg);
            Assert.Contains("SummonPhrase = wake up chubuk", cfg);
        }

        [Fact]
        public void ShopNeverOffersAnOrb()
        {
            Session.Fresh(level: false);
            var log = Session.Run("shop");
            // The Power Crystal line proves the shop really filled its lists before they are
            // searched for orbs.
            Assert.Contains("Item Power Crystal", log);
            var shop = ShopManager.instance;
            var offered = shop.potentialItems.Concat(shop.potentialItemConsumables).Concat(shop.potentialItemUpgrades)
                .Concat(shop.potentialItemHealthPacks).Select(i => i.name).ToList();
            Assert.NotEmpty(offered);
            Assert.DoesNotContain(offered, name => name.StartsWith("Item Star Orb"));
        }

        [Fact]
        public void OrbMapMarkerShowsTheStarColour()
        {
            Session.Fresh(level: false);
            Plugin.StarColor.Value = new Color(0f, 1f, 0f);
            Plugin.MinOrbs.Value = 1;
            Session.Run("level");
            // The marker colour is applied a moment after the orbs spawn, not within the level
            // command.
            Session.Wait(0.1f);
            Assert.All(Session.Orbs(), orb => Assert.Equal(new Color(0f, 1f, 0f), orb.GetComponent<MapCustom>().color));
            // Without orbs the Assert.All above would pass on nothing.
            Assert.NotEmpty(Session.Orbs());
        }
    }
}
