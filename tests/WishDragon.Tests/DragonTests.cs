/*
 * Exercises the dragon's life cycle through the test Session: gathering orbs, waking it with the
 * summon phrase, choosing a wish by chat number, menu click or network event, and its departure.
 * Each test starts with Session.Fresh(), then drives the game with scripted commands ("chat",
 * "say", "click", "level") whose returned log text is checked alongside the shared State values.
 * The asserted DragonState values are 0 while asleep and 1 once woken. After a wish they jump to a
 * higher number. The state is read back to 0 once the next level begins.
 */
using System.Linq;
using ExitGames.Client.Photon;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace WishDragon.Tests
{
    public class DragonTests
    {
        [Fact]
        public void SummonPhraseWakesTheDragonOnlyWithAllSevenOrbs()
        {
            Session.Fresh();
            // Bits 0 to 5 mark orbs 1 to 6 as held; orb 7 is missing, so the phrase must leave the
            // dragon asleep.
            State.SetOrbMask(0b0111111);
            Session.Run("chat wake up chubuk");
            Assert.Equal(0, State.DragonState);

            Session.GatherAll();
            Session.Run("chat hello");
            Assert.Equal(0, State.DragonState);
            // Extra spaces and mixed case must still match, so the phrase is compared trimmed and
            // case-insensitively.
            var log = Session.Run("chat   Wake UP Chubuk  ");
            Assert.Equal(1, State.DragonState);
            Assert.Contains("THE CHUBUK HAS AWAKENED", log);
            Assert.Contains("Make one wish: type its number in chat", log);
            Assert.True(WishMenu.IsOpen);
            var dragon = Object.FindObjectOfType<Dragon>();
            var altar = Session.Altar().transform;
            // The dot product measures distance along the altar's forward axis, so the dragon must
            // stand more than one unit in front of it, not merely near it.
            Assert.True(Vector3.Dot(dragon.transform.position - altar.position, altar.forward) > 1f, "not in front of the altar");
        }

        [Fact]
        public void DragonNameAndSummonPhraseAreTheConfiguredOnes()
        {
            Session.Fresh();
            Plugin.DragonName.Value = "Puff";
            Plugin.SummonPhrase.Value = "open sesame";
            Session.GatherAll();
            // Once the phrase is reconfigured the default one no longer works.
            Session.Run("chat wake up chubuk");
            Assert.Equal(0, State.DragonState);
            Assert.Contains("THE PUFF HAS AWAKENED", Session.Run("chat Open Sesame"));
        }

        [Fact]
        public void ChatNumberMakesTheWishAndTheDragonLeaves()
        {
            Session.Fresh();
            Session.WakeDragon();
            int money = SemiFunc.StatGetRunCurrency();
            // Zero, six and a word all fall outside the five listed wishes, so none grants
            // anything or spends the awake state.
            Session.Run("chat 0", "chat 6", "chat two");
            Assert.Equal(1, State.DragonState);
            Assert.Equal(money, SemiFunc.StatGetRunCurrency());

            var log = Session.Run("chat 1");
            Assert.Equal(money + 50, SemiFunc.StatGetRunCurrency());
            Assert.Contains("Your wish is granted: Riches ($50K)", log);
            // The asserted states fit 100 plus the zero-based wish index: chat 1 gives 100 here,
            // and index 4 over the network gives 104 below.
            Assert.Equal(100, State.DragonState);
            Assert.Equal(0, State.OrbMask);
            Assert.False(WishMenu.IsOpen);
            // The dragon lingers for a few seconds before its object is removed.
            Session.Wait(3.5f);
            Assert.Null(Object.FindObjectOfType<Dragon>());

            // Asleep again: numbers do nothing, and the next level hides orbs once more.
            Session.Run("chat 1");
            Assert.Equal(money + 50, SemiFunc.StatGetRunCurrency());
            // Forcing at least one orb makes the NotEmpty check below meaningful whatever the
            // random count.
            Plugin.MinOrbs.Value = 1;
            Session.Run("level");
            Assert.NotEmpty(Session.Orbs());
        }

        [Fact]
        public void AnotherPlayersWishGoesToThatPlayer()
        {
            Session.Fresh();
            var bob = Session.Player("Bob", new Vector3(1f, 0f, 1f));
            Session.GatherAll();
            // The wish number comes from Bob's message, so the ability is stored under Bob's id
            // and the local player keeps -1, meaning none.
            Session.Run("say Bob wake up chubuk", "say Bob 3");
            Assert.Equal((int)AbilityId.PowerForm, State.AbilityOf(bob.steamID));
            Assert.Equal(-1, State.AbilityOf(Session.Me.steamID));
        }

        [Fact]
        public void WishPageListsTheWishesAndAClickMakesOne()
        {
            Session.Fresh();
            Plugin.WishMoney.Value = 20;
            Abilities.Get(AbilityId.Beam).Name.Value = "Big Beam";
            Session.WakeDragon();
            var labels = REPOPopupPage.OpenPages.Single().Buttons.Select(b => b.labelText);
            // Labels are built from current config: the money amount and renamed abilities show up
            // as set.
            Assert.Equal(new[] { "1. Riches ($20K)", "2. Big Beam", "3. Morning Piss", "4. Ya Be Puff", "5. Chocolate Beam" }, labels);

            Session.Run("click 4");
            Assert.Equal((int)AbilityId.EraseOrb, State.AbilityOf(Session.Me.steamID));
            Assert.Empty(REPOPopupPage.OpenPages);
        }

        [Fact]
        public void InARoomTheHostGrantsAGuestsChoiceToTheSender()
        {
            Session.Fresh();
            var bob = Session.Player("Bob", new Vector3(1f, 0f, 1f));
            Session.HostRoom();
            Session.WakeDragon();
            // The event's data is a zero-based index, so 4 picks the fifth entry, Chocolate Beam,
            // granted to the actor that sent it.
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = 145, CustomData = 4, Sender = bob.photonView.OwnerActorNr });
            Assert.Equal((int)AbilityId.ChocolateBeam, State.AbilityOf(bob.steamID));
            Assert.Equal(104, State.DragonState);

            // As a guest, a click asks the host instead of granting on the spot.
            State.SetDragonState(1);
            PhotonNetwork.JoinRoomAsGuest();
            Session.Wait(0.5f);
            Assert.True(WishMenu.IsOpen);
            // A guest's click only sends the event to the master client, so the state stays 1 and
            // nothing is granted locally.
            Assert.Contains("[Photon] event 145 sent to MasterClient.", Session.Run("click 2"));
            Assert.Equal(1, State.DragonState);
            Assert.Equal(-1, State.AbilityOf(Session.Me.steamID));
        }
    }
}
