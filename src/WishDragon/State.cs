using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace WishDragon
{
    /// <summary>
    /// The run's shared state: the orbs in the altar, the dragon, and the ability each player holds. In a
    /// multiplayer room it lives in the room's custom properties, so every client reads what the host
    /// wrote; offline it stays in the static fields below.
    /// </summary>
    internal static class State
    {
        private const string OrbKey = Plugin.Name + "_orbs";
        private const string DragonKey = Plugin.Name + "_dragon";
        private const string AbilityKey = Plugin.Name + "_ability_";

        private static int _orbMask;
        private static int _dragonState;
        private static readonly Dictionary<string, int> AbilityBySteamId = new Dictionary<string, int>();

        /// <summary>Bit n-1 is set while orb n is in the altar.</summary>
        internal static int OrbMask => Read(OrbKey, _orbMask, 0);

        /// <summary>0 sleeping, 1 awake, 100+i once wish i is granted.</summary>
        internal static int DragonState => Read(DragonKey, _dragonState, 0);

        internal static void SetOrbMask(int mask) => Write(OrbKey, mask, () => _orbMask = mask);

        internal static void SetDragonState(int state) => Write(DragonKey, state, () => _dragonState = state);

        /// <summary>-1 when the player holds no ability.</summary>
        internal static int AbilityOf(string steamId)
        {
            if (steamId == null) return -1;
            return Read(AbilityKey + steamId, AbilityBySteamId.TryGetValue(steamId, out int id) ? id : -1, -1);
        }

        internal static void SetAbility(string steamId, int id) =>
            Write(AbilityKey + steamId, id, () => AbilityBySteamId[steamId] = id);

        internal static int Count(int mask)
        {
            int count = 0;
            for (; mask != 0; mask &= mask - 1) count++;
            return count;
        }

        private static bool InRoom => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;

        private static int Read(string key, int offline, int missing)
        {
            if (!InRoom) return offline;
            // Until the host has written a value, the room has none and the default stands.
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object value) && value is int i ? i : missing;
        }

        private static void Write(string key, int value, Action offline)
        {
            // Only the host writes, so every client ends up with the host's view of the run.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (InRoom) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [key] = value });
            else offline();
        }
    }
}
