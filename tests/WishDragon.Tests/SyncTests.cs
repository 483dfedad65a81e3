/*
 * Tests settings and run state shared through Photon room properties. The host publishes its
 * config as tab-separated section, key and value lines under one room property, again after each
 * change. Guests apply the host's values in memory, without touching their config file, and
 * restore their own on leaving. Orb mask, dragon state and abilities are also held in the room,
 * written only by the host and read by guests.
 */
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace WishDragon.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Null when the room has no such property, since the as cast yields null.
        /// </summary>
        private static string Shared => PhotonNetwork.CurrentRoom.CustomProperties["WishDragon_config"] as string;

        [Fact]
        public void HostSharesItsSettingsOnceAndAgainAfterAChange()
        {
            Session.Fresh(level: false);
            Assert.Contains("Settings shared with the other players.", Session.HostRoom());
            // Publishing happens once, not on a timer, so five quiet seconds must log nothing new.
            Assert.DoesNotContain("Settings shared", Session.Wait(5f));
            Plugin.DragonName.Value = "Puff";
            Assert.Contains("Settings shared with the other players.", Session.Wait(2.1f));
            Assert.Contains("Dragon\tName\tPuff\n", Shared);
            // The ability key is per player and is never shared.
            Assert.DoesNotContain("Abilities\tKey", Shared);
        }

        [Fact]
        public void GuestPlaysWithTheHostsSettingsAndGetsItsOwnBack()
        {
            Session.Fresh(level: false);
            Plugin.DragonName.Value = "Host Dragon";
            Plugin.StarColor.Value = new Color(1f, 0f, 0f);
            Plugin.AbilityKey.Value = Key.X;
            Session.HostRoom();
            PhotonNetwork.LeaveRoom();
            Session.Wait(2.1f);
            Plugin.DragonName.Value = "Mine";
            Plugin.StarColor.Value = new Color(0f, 0f, 1f);
            Plugin.AbilityKey.Value = Key.Z;
            Plugin.WishMoney.Value = 7;
            var cfg = File.ReadAllText(Session.ConfigFile);

            PhotonNetwork.JoinRoomAsGuest();
            // A value this client cannot read is skipped; the rest still apply.
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            // An unreadable money value in the host's data must be skipped without stopping the
            // other values from applying.
            props["WishDragon_config"] = ((string)props["WishDragon_config"]).Replace("Wishes\tMoney\t50", "Wishes\tMoney\tlots");
            // Two values differ: the dragon name and star colour. The ability key is not shared,
            // and the host's money value is unreadable, so neither counts.
            Assert.Contains("Using the host's settings (2 value(s) differ from yours).", Session.Wait(2.1f));
            Assert.Equal("Host Dragon", Plugin.DragonName.Value);
            Assert.Equal(Key.Z, Plugin.AbilityKey.Value);
            Assert.Equal(7, Plugin.WishMoney.Value);
            Assert.Equal(new Color(1f, 0f, 0f) * Plugin.StarGlow.Value, Plugin.OrbMaterials[0].GetColor("_EmissionColor"));
            // Host values stay in memory; the guest's config file is left byte for byte as it was.
            Assert.Equal(cfg, File.ReadAllText(Session.ConfigFile));

            PhotonNetwork.LeaveRoom();
            Assert.Contains("Back to your own settings.", Session.Wait(2.1f));
            Assert.Equal("Mine", Plugin.DragonName.Value);
            Assert.Equal(new Color(0f, 0f, 1f) * Plugin.StarGlow.Value, Plugin.OrbMaterials[0].GetColor("_EmissionColor"));
        }

        [Fact]
        public void GuestReadsTheRunStateTheHostWrote()
        {
            Session.Fresh(level: false);
            var bob = Session.Player("Bob", Vector3.zero);
            Session.HostRoom();
            State.SetOrbMask(0b101);
            State.SetDragonState(1);
            State.SetAbility(bob.steamID, (int)AbilityId.EraseOrb);
            PhotonNetwork.LeaveRoom();
            // Run state lives in the room, so outside it the reads fall back to no orbs, asleep,
            // and -1 for no ability.
            Assert.Equal((0, 0, -1), (State.OrbMask, State.DragonState, State.AbilityOf(bob.steamID)));

            PhotonNetwork.JoinRoomAsGuest();
            Assert.Equal((0b101, 1, 2), (State.OrbMask, State.DragonState, State.AbilityOf(bob.steamID)));
            // Only the host writes.
            State.SetOrbMask(0);
            Assert.Equal(0b101, State.OrbMask);
        }
    }
}
