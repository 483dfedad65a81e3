/*
 * xUnit tests that drive a scripted game session and check each ability by its log text, enemy
 * health, player state and scene objects. Every test begins with Session.Fresh() so grants, config
 * values and cooldowns from earlier tests do not carry over. Session.Run plays commands such as
 * "hold z 2" and returns the log they produced, and Session.Wait advances time and also returns
 * its log, so assertions read behaviour from those strings. Game adds enemies, and Abilities
 * grants an ability to any player and exposes its cooldown state.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace WishDragon.Tests
{
    public class AbilityTests
    {
        /// <summary>
        /// Reads live health from the EnemyHealth on the enemy's body; added enemies start at 1000,
        /// which the asserts below compare against.
        /// </summary>
        private static int Health(EnemyParent enemy) => enemy.Body.GetComponent<EnemyHealth>().healthCurrent;

        [Fact]
        public void BeamChargesShoutsFiresAndCoolsDown()
        {
            Session.Fresh();
            Session.Grant(AbilityId.Beam);
            // Two strength upgrades for the local player give a beam of 320 damage, so the enemy
            // straight ahead drops from 1000 to 680.
            StatsManager.instance.playerUpgradeStrength[Session.Me.steamID] = 2;
            var ahead = Game.AddEnemy("Ahead", new Vector3(0f, 0f, 10f));
            // This enemy sits 5 m to the side, outside the beam, so its health must stay at 1000.
            var aside = Game.AddEnemy("Aside", new Vector3(5f, 0f, 10f));

            var log = Session.Run("hold z 2");
            // The shout is split across chat lines: "Co" comes while charging, "ming" follows, and
            // "ouuuuuuuut" comes when the beam fires.
            Assert.True(log.IndexOf("[Chat] Player: Co\n") < log.IndexOf("[Chat] Player: ming"));
            Assert.Contains("Beam fired: 320 damage, 1 enemy hit(s), length 40.0 m.", log);
            Assert.Contains("[Chat] Player: ouuuuuuuut", log);
            Assert.Equal(1000 - 320, Health(ahead));
            Assert.Equal(1000, Health(aside));

            // The key does nothing until the cooldown is over.
            Assert.DoesNotContain("Beam fired", Session.Run("hold z 2"));
            // Only once this extra wait has passed does the same key fire again.
            Session.Wait(6.5f);
            Assert.Contains("Beam fired", Session.Run("hold z 2"));
        }

        [Fact]
        public void BeamStopsAtTheFirstWallAndAnEarlyReleaseCancels()
        {
            Session.Fresh();
            Session.Grant(AbilityId.Beam);
            var behind = Game.AddEnemy("Behind", new Vector3(6f, 0f, 0.7f));
            // After a 90 degree turn a wall stands 1.3 m ahead, so the beam stops there and the
            // enemy beyond it takes nothing.
            var log = Session.Run("turn 90", "hold z 2");
            Assert.Contains("0 enemy hit(s), length 1.3 m.", log);
            Assert.Equal(1000, Health(behind));

            // This wait lets the cooldown from the first shot run out.
            Session.Wait(8.5f);
            log = Session.Run("turn -90", "hold z 0.5");
            Assert.DoesNotContain("Beam fired", log);
            // Releasing after half a second fires nothing but still leaves about half a second of
            // cooldown, checked to one decimal place.
            Assert.Equal(0.5f, Abilities.Get(AbilityId.Beam).CooldownLeft, 1);
        }

        [Fact]
        public void PowerFormMultipliesHealthGrabAndBeamDamageWhileItLasts()
        {
            Session.Fresh();
            Plugin.PowerMultiplier.Value = 50;
            Plugin.PowerDuration.Value = 3f;
            // 40 damage leaves 60 of 100 health; with a multiplier of 50 this becomes the
            // 3000/5000 asserted below.
            Session.Me.playerHealth.HurtOther(40, Vector3.zero, false, -1, false);
            Session.Grant(AbilityId.PowerForm);
            var log = Session.Run("hold z 2.5");
            Assert.Contains("Power form on: health 3000/5000.", log);
            Session.Wait(0.1f);
            // Grab strength is raised to the multiplier for as long as the form lasts.
            Assert.Equal(50f, Session.Me.physGrabber.Strength);

            // The power form counts as extra strength upgrades for the beam.
            Session.Grant(AbilityId.Beam);
            var enemy = Game.AddEnemy("Target", new Vector3(0f, 0f, 10f));
            Assert.Contains("Beam fired: 800 damage", Session.Run("hold z 2"));

            // 2549 of 5000 goes back to 51 of 100, rounded up.
            Session.Me.playerHealth.HurtOther(3000 - 2549, Vector3.zero, false, -1, false);
            // When the form ends health is scaled back down and the maximum returns to 100, and
            // grab strength drops back to 1 shortly after.
            Assert.Contains("Power form off: health 51/100.", Session.Wait(1f));
            Session.Wait(0.5f);
            Assert.Equal(1f, Session.Me.physGrabber.Strength);

            // Used again while on, the new crown multiplies the old maximum, not the boosted one.
            Abilities.Get(AbilityId.PowerForm).Cooldown.Value = 0f;
            Abilities.Get(AbilityId.PowerForm).CooldownLeft = 0f;
            Session.Grant(AbilityId.PowerForm);
            // With 51/100 health, a new use multiplies the base maximum of 100, giving 51 × 50 =
            // 2550 of 5000 and not 51 × 5000.
            Assert.Contains("Power form on: health 2550/5000.", Session.Run("hold z 2.5", "hold z 2.5"));
            Session.Wait(3.5f);
            // Once the duration is over the maximum is back at its base of 100.
            Assert.Equal(100, Session.Me.playerHealth.Max);
        }

        [Fact]
        public void EraseOrbErasesTheFirstEnemyItTouchesAndVanishes()
        {
            Session.Fresh();
            Session.Grant(AbilityId.EraseOrb);
            var enemy = Game.AddEnemy("Target", new Vector3(0f, 0f, 10f));
            Assert.Contains($"Erase orb spawned for player view {Session.Me.photonView.ViewID}.", Session.Run("hold z 1.5"));
            var orb = Object.FindObjectOfType<EraseOrb>();
            // The summoning client owns the spawned orb.
            Assert.True(orb.IsLocalOwner());

            // Placing the orb 1 m above the enemy counts as touching it.
            orb.transform.position = new Vector3(0f, 1f, 10f);
            Assert.Contains("Erase orb erased an enemy.", Session.Wait(0.5f));
            Assert.True(enemy.Despawned);
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // orb removed itself.
            Assert.True(orb == null);
        }

        [Fact]
        public void EraseOrbSparesHoldersOfItsAbilityAndPlayersWhenHitsPlayersIsOff()
        {
            Session.Fresh();
            // A zero cooldown lets the local function below summon a second orb right after the
            // first.
            Abilities.Get(AbilityId.EraseOrb).Cooldown.Value = 0f;
            var bob = Session.Player("Bob", new Vector3(4f, 0f, 5f));
            var carl = Session.Player("Carl", new Vector3(-4f, 0f, 5f));
            Session.Grant(AbilityId.EraseOrb);
            Abilities.Grant(AbilityId.EraseOrb, carl);
            EraseOrb Summon() { Session.Run("hold z 1.5"); return Object.FindObjectOfType<EraseOrb>(); }

            var orb = Summon();
            orb.transform.position = carl.transform.position + Vector3.up;
            Session.Wait(0.5f);
            // Carl holds the erase ability himself, so touching him does nothing.
            Assert.False(carl.IsDead);
            orb.transform.position = bob.transform.position + Vector3.up;
            Assert.Contains("Erase orb erased a player.", Session.Wait(0.5f));
            Assert.True(bob.IsDead);

            Plugin.EraseHitsPlayers.Value = false;
            // Reloading the level brings Bob back before he is moved to his old spot.
            Session.Run("level");
            bob.transform.position = new Vector3(4f, 0f, 5f);
            orb = Summon();
            orb.transform.position = bob.transform.position + Vector3.up;
            Session.Wait(0.5f);
            Assert.False(bob.IsDead);
        }

        [Fact]
        public void OnlyItsSummonerOrAHolderMayKeepTheEraseOrbAndStoredItIsHarmless()
        {
            Session.Fresh();
            var bob = Session.Player("Bob", new Vector3(1f, 0f, 1f));
            Session.Grant(AbilityId.EraseOrb);
            Session.Run("hold z 1.5");
            var orb = Object.FindObjectOfType<EraseOrb>();
            var grab = orb.GetComponent<PhysGrabObject>();

            Game.PlayAs(bob);
            // Bob can start the grab, but within 0.7 s it is released with a message because he
            // neither summoned the orb nor holds the ability.
            Assert.True(bob.physGrabber.Grab(grab));
            Assert.Contains("Only players with Ya Be Puff can hold this", Session.Wait(0.7f));
            Assert.False(grab.grabbed);
            var equippable = orb.GetComponent<ItemEquippable>();
            equippable.RequestEquip(-1, bob.photonView.ViewID);
            // An equip request for Bob's view is refused for the same reason.
            Assert.False(equippable.IsEquipped);

            // Control goes back to the first player, the one who summoned the orb, and that player
            // may store it.
            Game.PlayAs(SemiFunc.PlayerGetAll()[0]);
            equippable.RequestEquip(-1, Session.Me.photonView.ViewID);
            Assert.True(equippable.IsEquipped);
            var spot = Inventory.instance.spots.First(s => s.CurrentItem == equippable);
            Assert.Equal("Erase Orb Icon", spot.Icon.sprite.name);

            var enemy = Game.AddEnemy("Target", new Vector3(0f, 0f, 10f));
            orb.transform.position = new Vector3(0f, 1f, 10f);
            Session.Wait(0.5f);
            // An orb that has been stored in the inventory does not erase an enemy it is placed
            // over.
            Assert.False(enemy.Despawned);
        }

        [Fact]
        public void ChocolateBeamTurnsEnemiesAndTeammatesIntoBars()
        {
            Session.Fresh();
            // Ten seconds are set here, so after the 10.5 s wait below the enemy is no longer
            // despawned.
            Plugin.ChocolateEnemyAway.Value = 10f;
            var bob = Session.Player("Bob", new Vector3(0f, 0f, 5f));
            var enemy = Game.AddEnemy("Target", new Vector3(0f, 0f, 10f));
            Session.Grant(AbilityId.ChocolateBeam);
            // Bob at 5 m and the enemy at 10 m lie on the same line, so one shot turns both into
            // chocolate and leaves two chocolate bar valuables.
            Assert.Contains("Chocolate beam fired: 2 target(s) turned into chocolate.", Session.Run("hold z 1.5"));
            Assert.True(enemy.Despawned);
            Assert.True(bob.IsDead);
            Assert.Equal(2, Object.FindObjectsOfType<PhysGrabObject>().Count(o => o.name.StartsWith("Valuable Chocolate Bar")));
            Session.Wait(10.5f);
            Assert.False(enemy.Despawned);

            Plugin.ChocolateHitsPlayers.Value = false;
            Session.Run("level");
            bob.transform.position = new Vector3(0f, 0f, 5f);
            // The cooldown is cleared so the second shot fires right after the level reload.
            Abilities.Get(AbilityId.ChocolateBeam).CooldownLeft = 0f;
            Assert.Contains("0 target(s)", Session.Run("hold z 1.5"));
            Assert.False(bob.IsDead);
        }

        [Fact]
        public void IndicatorFollowsTheAbilityAndAnnouncesItOnce()
        {
            Session.Fresh();
            Assert.DoesNotContain("HUD", Session.Run("screen"));
            Session.Grant(AbilityId.Beam);
            // The announcement must appear exactly once among the last two messages sent when the
            // ability is granted.
            Assert.Single(SemiFunc.Messages.Skip(SemiFunc.Messages.Count - 2), m => m == "NEW ABILITY: COMING OUT");
            // Reloading the level must not repeat the announcement.
            Assert.DoesNotContain("NEW ABILITY", Session.Run("level", "wait 1"));
            Assert.Contains("HUD: [Z] Coming Out  -  READY", Session.Run("screen"));

            var log = Session.Run("hold z 2", "wait 1.5", "screen");
            Assert.True(log.IndexOf("CHARGING") < log.IndexOf("RELEASE!"));
            // After firing, the indicator counts down the cooldown in whole seconds.
            Assert.Contains("HUD: [Z] Coming Out  -  7s", log);

            Plugin.ShowHud.Value = false;
            Assert.DoesNotContain("HUD", Session.Run("wait 0.1", "screen"));
            Plugin.ShowHud.Value = true;
            Session.GatherAll();
            // After GatherAll and this chat command the indicator stays hidden even though ShowHud
            // is on.
            Assert.DoesNotContain("HUD", Session.Run("chat wake up chubuk", "screen"));
        }

        [Fact]
        public void ChargeAndUsePlayTheirSynthesizedClips()
        {
            Session.Fresh();
            Session.Grant(AbilityId.Beam);
            // The key is pressed through the input device itself rather than a scripted hold, so
            // the real charge and release path runs.
            Keyboard(true);
            Session.Wait(0.5f);
            var charge = GameObject.FindObjectsOfType<AudioSource>().Single(s => s.name == "Ability Charge");
            // Clip lengths are rounded to one decimal before they are compared.
            Assert.Equal(("Beam Charge", 4.3f), (charge.clip.name, (float)System.Math.Round(charge.clip.length, 1)));
            Assert.True(charge.isPlaying);
            Session.Wait(1.5f);
            Keyboard(false);
            Session.Wait(0.1f);
            var blast = GameObject.FindObjectsOfType<AudioSource>().Single(s => s.name == "Ability Beam");
            Assert.Equal(("Beam Blast", 1.7f), (blast.clip.name, (float)System.Math.Round(blast.clip.length, 1)));
        }

        private static void Keyboard(bool down) => UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Z].isPressed = down;

        [Fact]
        public void RoomEventsRunOnlyForTheViewsOwnerHoldingTheAbility()
        {
            Session.Fresh();
            var bob = Session.Player("Bob", new Vector3(1f, 0f, -1f));
            Session.HostRoom();
            Session.Run("level");
            Session.Grant(AbilityId.Beam);
            Game.AddEnemy("Target", new Vector3(0f, 0f, 10f));
            Assert.Contains("Beam fired", Session.Run("hold z 2"));

            // Delivers a room event as though it came from the given sender; its payload carries
            // the Beam ability id, the view id of the player named, and two vectors.
            void Use(int sender, PlayerAvatar who) => PhotonNetwork.NetworkingClient.Deliver(new EventData
            {
                Code = 144, Sender = sender,
                CustomData = new object[] { 2, (int)AbilityId.Beam, who.photonView.ViewID, new Vector3(1f, 1f, 0f), Vector3.forward },
            });
            // Bob's client names the local player's view, then Bob's own view without the ability.
            Use(bob.photonView.OwnerActorNr, Session.Me);
            // Neither event fires: the first names a view Bob does not own, and the second names
            // Bob's view while he lacks the ability.
            Use(bob.photonView.OwnerActorNr, bob);
            Assert.DoesNotContain("Beam fired", Session.Wait(0.1f));
            Abilities.Grant(AbilityId.Beam, bob);
            Use(bob.photonView.OwnerActorNr, bob);
            // Only when the sender owns the named view and that player holds the ability does the
            // beam fire.
            Assert.Contains("Beam fired", Session.Wait(0.1f));
        }
    }
}
