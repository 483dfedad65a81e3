using System;
using ExitGames.Client.Photon;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace WishDragon
{
    /// <summary>
    /// The wish page the dragon opens: one numbered button per wish. Abilities and their indicator pause
    /// while it is open.
    /// </summary>
    internal static class WishMenu
    {
        private const byte EventCode = 145;
        private static REPOPopupPage _page;

        /// <summary>A page destroyed with its level compares equal to null, so it counts as closed.</summary>
        internal static bool IsOpen => _page != null;

        internal static void Open()
        {
            Close();
            var wishes = Wishes.All();
            _page = MenuAPI.CreateREPOPopupPage($"{Plugin.DragonName.Value}: make one wish");
            for (int i = 0; i < wishes.Count; i++)
            {
                int index = i;
                MenuAPI.CreateREPOButton($"{i + 1}. {wishes[i].Name}", () => Choose(index), _page.transform, new Vector2(0f, -40f * i));
            }
            _page.OpenPage(false);
        }

        internal static void Close()
        {
            if (_page != null) _page.ClosePage(true);
            _page = null;
        }

        private static void Choose(int index)
        {
            // Offline or on the host the wish is made here. A guest asks the host, which grants it to
            // whoever sent the event.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Wishes.Grant(index, PlayerAvatar.instance);
                return;
            }

            PhotonNetwork.RaiseEvent(EventCode, index,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Every Photon event in the room reaches OnEvent. Events with another code are ignored there.
        /// </summary>
        internal static void RegisterNetwork() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

        private static void OnEvent(EventData data)
        {
            if (data.Code != EventCode || !SemiFunc.IsMasterClientOrSingleplayer() || !(data.CustomData is int index))
            {
                return;
            }

            try
            {
                PlayerAvatar who = SemiFunc.PlayerGetAll().Find(p => p.photonView != null && p.photonView.OwnerActorNr == data.Sender);
                Wishes.Grant(index, who);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Wish event failed: {e}");
            }
        }
    }
}
