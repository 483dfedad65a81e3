using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace ModShared
{
    // Lets the host's settings apply in multiplayer. The settings are shared
    // through the room's custom properties.
    //
    // The host's client publishes its settings, but only when they change.
    // Everyone else copies them. Leaving the room puts your own settings back.
    //
    // Usage: call Init once, in the mod's Awake, before reading any value.
    internal static class ConfigSync
    {
        // Seconds between checks.
        private const float Interval = 2f;

        private static ConfigFile _cfg;
        private static ManualLogSource _log;
        private static string _property;

        // Definitions (section + "|" + key) that are never shared, set in Init.
        private static readonly HashSet<string> LocalKeys = new HashSet<string>();

        /// <summary>
        /// Null means the next host tick publishes even if nothing changed, so a new room or a new
        /// host always gets the settings.
        /// </summary>
        private static string _published;   // what this machine last shared
        /// <summary>
        /// Compared with the room property so the same host data is not applied twice; null forces
        /// the next guest tick to apply it again.
        /// </summary>
        private static string _applied;     // what it currently uses, while sharing
        /// <summary>
        /// The player's own serialized value for each entry the host's settings replaced, kept
        /// until Restore gives it back.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, string> Own = new Dictionary<ConfigDefinition, string>();

        internal static event Action Changed;

        // True while the host's settings are in use, so a mod can warn that
        // what it writes to the file will not apply while playing.
        internal static bool Overridden { get { return Own.Count > 0; } }

        internal static void Init(ConfigFile cfg, string modName, ManualLogSource log, params string[] localKeys)
        {
            _cfg = cfg;
            _log = log;
            // One room property per mod name, so several mods using this class do not overwrite
            // each other.
            _property = modName + "_config";
            foreach (string k in localKeys) LocalKeys.Add(k);

            var go = new GameObject(modName + "_ConfigSync");
            go.hideFlags = HideFlags.HideAndDontSave;
            // The runner must outlive scene loads, or syncing would stop after the first level
            // change.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ConfigSyncRunner>().Tick = Tick;
        }

        internal static float TickInterval { get { return Interval; } }

        private static void Tick()
        {
            if (_cfg == null) return;

            bool inRoom = SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom
                          && PhotonNetwork.CurrentRoom != null;
            if (!inRoom)
            {
                // Left the game: back to your own settings.
                Restore();
                // Rejoining as host then publishes again, even with unchanged settings.
                _published = null;
                return;
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // Share your settings, if they changed since the last time.
                Restore();
                string now = Serialize();
                if (now == _published) return;
                _published = now;

                var props = new Hashtable();
                props.Add(_property, now);
                PhotonNetwork.CurrentRoom.SetCustomProperties(props, null, null);
                _log.LogInfo("Settings shared with the other players.");
            }
            else
            {
                // Use the host's settings.
                _published = null;
                object raw;
                string data = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(_property, out raw)
                    ? raw as string : null;
                // With no property yet, the current values stay as they are.
                if (data == null || data == _applied) return;

                Apply(data);
            }
        }

        private static bool IsLocal(ConfigDefinition def)
        {
            return LocalKeys.Contains(def.Section + "|" + def.Key);
        }

        private static string Serialize()
        {
            var sb = new StringBuilder();
            foreach (var entry in _cfg)
            {
                if (IsLocal(entry.Key)) continue;
                // Tab and newline are the field and line separators, so a value containing them
                // arrives with spaces instead.
                string v = entry.Value.GetSerializedValue() ?? "";
                sb.Append(entry.Key.Section).Append('\t')
                  .Append(entry.Key.Key).Append('\t')
                  .Append(v.Replace("\n", " ").Replace("\t", " "))
                  .Append('\n');
            }
            return sb.ToString();
        }

        private static void Apply(string data)
        {
            int changed = 0;
            // The host's values are not saved to your own file.
            _cfg.SaveOnConfigSet = false;
            foreach (string line in data.Split('\n'))
            {
                string[] parts = line.Split('\t');
                // Also skips the empty piece after the final '\n'.
                if (parts.Length < 3) continue;
                var def = new ConfigDefinition(parts[0], parts[1]);
                if (IsLocal(def) || !_cfg.ContainsKey(def)) continue; // unknown here

                ConfigEntryBase entry = _cfg[def];
                try
                {
                    string own = entry.GetSerializedValue();
                    if (own == parts[2]) continue;
                    // Only the first value is kept, so later host updates never replace the
                    // player's own value with an earlier host value.
                    if (!Own.ContainsKey(def)) Own[def] = own;
                    entry.SetSerializedValue(parts[2]);
                    changed++;
                }
                catch (Exception ex)
                {
                    _log.LogDebug("Host setting " + parts[0] + "." + parts[1] + " ignored: " + ex.Message);
                }
            }
            // Set even when some lines failed, so those lines are not retried until the host's
            // data changes.
            _applied = data;
            // While any value is overridden, saving stays off, so host values never reach the
            // player's file.
            if (Overridden == false) _cfg.SaveOnConfigSet = true; // back to normal
            _log.LogInfo(string.Format("Using the host's settings ({0} value(s) differ from yours).", changed));
            if (changed > 0) Notify();
        }

        private static void Restore()
        {
            // Cleared so that, as a guest again, the same host data is applied once more.
            _applied = null;
            if (Own.Count == 0) return;
            // Only the values the host's settings changed are given back.
            foreach (var kv in Own)
            {
                try
                {
                    if (_cfg.ContainsKey(kv.Key))
                        _cfg[kv.Key].SetSerializedValue(kv.Value);
                }
                catch (Exception ex)
                {
                    _log.LogDebug("Could not restore " + kv.Key.Section + "." + kv.Key.Key + ": " + ex.Message);
                }
            }
            Own.Clear();
            _cfg.SaveOnConfigSet = true;
            _log.LogInfo("Back to your own settings.");
            Notify();
        }

        // Mods react here to settings arriving and going away.
        private static void Notify()
        {
            try
            {
                // A handler that throws is logged and does not stop the sync.
                if (Changed != null) Changed();
            }
            catch (Exception ex)
            {
                _log.LogError(string.Format("Applying changed settings failed: {0}", ex));
            }
        }
    }

    // Lives on its own GameObject so the game's Update does not have to be patched.
    public class ConfigSyncRunner : MonoBehaviour
    {
        internal Action Tick;
        /// <summary>
        /// Starts at zero, so the first Update ticks at once. Unscaled time keeps ticking while the
        /// game is paused.
        /// </summary>
        private float _timer;

        private void Update()
        {
            _timer -= Time.unscaledDeltaTime;
            if (_timer > 0f) return;
            _timer = ConfigSync.TickInterval;
            // Exceptions are swallowed here, so a failing tick is retried on the next interval.
            try { if (Tick != null) Tick(); }
            catch (Exception) { /* never bother the player with a sync problem */ }
        }
    }
}
