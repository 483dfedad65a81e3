using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WishDragon.Tests
{
    // One game and one loaded plug-in for the whole run, as in the host example: the engine, Harmony's
    // patches and the plug-in's statics are global. Each test starts offline, with default settings and
    // an empty run, usually in a fresh level.
    internal static class Session
    {
        private static readonly StringWriter Out = new StringWriter();
        private static bool _started;

        internal static string ConfigFile => Plugin.OrbName.ConfigFile.ConfigFilePath;
        internal static string StartLog { get; private set; }
        internal static PlayerAvatar Me => PlayerAvatar.instance;

        internal static void Start()
        {
            if (_started) return;
            _started = true;
            var dir = Path.Combine(Path.GetTempPath(), "wishdragon-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(Out);
            Host.Start();
            StartLog = Take();
        }

        internal static void Fresh(bool level = true)
        {
            Start();
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.LeaveRoom();
                Host.Wait(2.1f);
            }
            foreach (var entry in Plugin.OrbName.ConfigFile) entry.Value.BoxedValue = entry.Value.DefaultValue;
            Game.PlayAs(SemiFunc.PlayerGetAll()[0]);
            foreach (var player in SemiFunc.PlayerGetAll()) State.SetAbility(player.steamID, -1);
            foreach (var config in Abilities.Configs.Values) config.CooldownLeft = 0f;
            State.SetOrbMask(0);
            State.SetDragonState(0);
            if (level) Run("level");
            Take();
        }

        // Hosts the room, emptied of what earlier tests left in it.
        internal static string HostRoom()
        {
            PhotonNetwork.HostRoom();
            PhotonNetwork.CurrentRoom.CustomProperties.Clear();
            return Wait(2.1f);
        }

        internal static string Run(params string[] commands)
        {
            Start();
            foreach (var command in commands) Host.Run(command);
            return Take();
        }

        internal static string Wait(float seconds)
        {
            Host.Wait(seconds);
            return Take();
        }

        internal static StarOrb[] Orbs() => UnityEngine.Object.FindObjectsOfType<StarOrb>().OrderBy(o => o.number).ToArray();
        internal static Altar Altar() => UnityEngine.Object.FindObjectOfType<Altar>();
        internal static Vector3 AtAltar => Altar().transform.position + Altar().transform.forward * 0.3f;

        internal static PlayerAvatar Player(string name, Vector3 position)
        {
            var player = SemiFunc.PlayerGetAll().FirstOrDefault(p => p.playerName == name) ?? Game.AddPlayer(name, position);
            player.transform.position = position;
            return player;
        }

        // All seven orbs hidden in a new level and carried to the altar.
        internal static string GatherAll()
        {
            Plugin.MinOrbs.Value = Plugin.MaxOrbs.Value = 7;
            Run("level");
            foreach (var orb in Orbs()) orb.transform.position = AtAltar;
            return Wait(0.5f);
        }

        internal static string WakeDragon()
        {
            GatherAll();
            return Run("chat wake up chubuk");
        }

        // The local player holds the ability, and the controller has seen it.
        internal static void Grant(AbilityId id, PlayerAvatar who = null)
        {
            Abilities.Grant(id, who ?? Me);
            Wait(0.6f);
        }

        internal static string Take()
        {
            var text = Out.ToString();
            Out.GetStringBuilder().Clear();
            return text;
        }
    }
}
