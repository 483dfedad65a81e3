/*
 * Gives a player a timed power-up, running on every client that calls Activate with the player's
 * view id. Each call replaces any earlier crown for that player with a new object that follows
 * them, with rising glowing shards and a flickering light. Only the local player's own crown
 * multiplies their maximum and current health and sends the new values to the others. Every frame
 * the crown also overrides the grab strength. When time runs out, the player is gone or the level
 * ends, the object destroys itself, and OnDestroy divides the health back and unregisters it.
 */
using System.Collections.Generic;
using HarmonyLib;
using ModShared;
using Photon.Pun;
using UnityEngine;

namespace WishDragon
{
    // Power form: a storm crown around the player with much more health and a
    // much stronger grab, for a while. Runs on every client from the ability's
    // colour.
    public class PowerForm : MonoBehaviour
    {
        private const int Shards = 10;

        /// <summary>
        /// One crown per player view id; the entry is removed only by the crown it points to.
        /// </summary>
        private static readonly Dictionary<int, PowerForm> Active = new Dictionary<int, PowerForm>();
        /// <summary>
        /// Field refs that read and write PlayerHealth's private health values directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerHealth, int> Health =
            AccessTools.FieldRefAccess<PlayerHealth, int>("health");
        private static readonly AccessTools.FieldRef<PlayerHealth, int> MaxHealth =
            AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");

        private int _viewId;
        private PlayerAvatar _player;
        private float _left;
        private int _multiplier;
        private int _originalMax;
        private bool _healthBoosted;
        private Transform[] _shards;
        private Light _light;

        internal static bool IsActive(int viewId)
        {
            return Active.TryGetValue(viewId, out PowerForm p) && p != null;
        }

        internal static float Remaining(int viewId)
        {
            // Returns 0 when the player has no crown, and never a negative time.
            return Active.TryGetValue(viewId, out PowerForm p) && p != null ? Mathf.Max(0f, p._left) : 0f;
        }

        internal static void Activate(int viewId, Color color)
        {
            // An unknown view id does nothing.
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            if (player == null)
            {
                return;
            }
            if (Active.TryGetValue(viewId, out PowerForm old) && old != null)
            {
                // Destroy waits for the end of the frame, so the old crown gives the health back now,
                // before the new one saves the maximum.
                old.RestoreHealth();
                Destroy(old.gameObject);
            }

            GameObject go = new GameObject("Power Form");
            PowerForm pf = go.AddComponent<PowerForm>();
            pf._viewId = viewId;
            pf._player = player;
            pf._left = Plugin.PowerDuration.Value;
            // Clamped to at least 1, so health is never reduced and the later division never
            // divides by zero.
            pf._multiplier = Mathf.Max(1, Plugin.PowerMultiplier.Value);

            Material glow = Abilities.Glow(color);
            pf._shards = new Transform[Shards];
            for (int i = 0; i < Shards; i++)
            {
                Transform shard = MeshTools.AddPart(go.transform, "Shard", Plugin.UnitSphere, glow).transform;
                shard.localScale = new Vector3(0.07f, 0.32f, 0.07f);
                pf._shards[i] = shard;
            }
            pf._light = Abilities.AddLight(go.transform, color, 6f, 3f);
            pf._light.transform.localPosition = Vector3.up * 0.8f;
            Sfx.Attach(go, Sfx.Blast, 0.6f, 35f);

            // The crown is registered before the boost, so its entry already exists once health
            // has changed.
            Active[viewId] = pf;
            pf.BoostHealth();
        }

        private void BoostHealth()
        {
            // Only the local player's own health is changed; other clients receive it through the
            // RPC.
            if (_player != PlayerAvatar.instance || _player.playerHealth == null)
            {
                return;
            }
            try
            {
                PlayerHealth ph = _player.playerHealth;
                // Example: a maximum of 100, health of 60 and a multiplier of 3 become 300 and
                // 180.
                _originalMax = MaxHealth(ph);
                MaxHealth(ph) = _originalMax * _multiplier;
                Health(ph) = Health(ph) * _multiplier;
                _healthBoosted = true;
                SyncHealth(ph);
                Plugin.Log.LogInfo($"Power form on: health {Health(ph)}/{MaxHealth(ph)}.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Power form health boost failed: {ex}");
            }
        }

        private void RestoreHealth()
        {
            if (!_healthBoosted || _player == null || _player.playerHealth == null)
            {
                return;
            }
            _healthBoosted = false;
            try
            {
                PlayerHealth ph = _player.playerHealth;
                int current = Health(ph);
                MaxHealth(ph) = _originalMax;
                // Example: 150 health with a multiplier of 3 gives ceil(50) = 50, clamped to
                // 1..100. A dead player stays at 0, and a living one keeps at least 1.
                Health(ph) = current <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(current / (float)_multiplier), 1, _originalMax);
                SyncHealth(ph);
                Plugin.Log.LogInfo($"Power form off: health {Health(ph)}/{MaxHealth(ph)}.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Power form health restore failed: {ex}");
            }
        }

        private static void SyncHealth(PlayerHealth ph)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                return;
            }
            PhotonView view = ph.GetComponent<PhotonView>();
            if (view != null)
            {
                // Only in multiplayer, other clients receive the changed health and maximum.
                view.RPC("UpdateHealthRPC", RpcTarget.Others, Health(ph), MaxHealth(ph), true, false);
            }
        }

        private void Update()
        {
            _left -= Time.deltaTime;
            // The crown ends when time runs out, when the player is gone, or outside a level.
            if (_player == null || _left <= 0f || !SemiFunc.RunIsLevel())
            {
                Destroy(gameObject);
                return;
            }

            Transform t = _player.playerTransform != null ? _player.playerTransform : _player.transform;
            transform.position = t.position;

            // Much stronger grab while the crown is on.
            if (_player.physGrabber != null)
            {
                // Each frame renews a short 0.25 s override, so the stronger grab lapses soon
                // after the crown is destroyed.
                _player.physGrabber.OverrideGrabStrength(Mathf.Max(1f, _player.physGrabber.grabStrength) * _multiplier, 0.25f);
            }

            float time = Time.time;
            for (int i = 0; i < Shards; i++)
            {
                // Each shard's phase f loops from 0 to 1 about every 1.1 s, offset by i/10. The
                // shard rises 1.7 units while its circle narrows from 0.55 to 0.3. The sine scale
                // is zero at both ends, so the jump back to the bottom cannot be seen.
                float f = (time * 0.9f + i / (float)Shards) % 1f;
                float a = i * 2.4f + time * 1.5f;
                float radius = Mathf.Lerp(0.55f, 0.3f, f);
                _shards[i].localPosition = new Vector3(Mathf.Cos(a) * radius, f * 1.7f, Mathf.Sin(a) * radius);
                _shards[i].localScale = new Vector3(0.07f, 0.32f, 0.07f) * Mathf.Sin(f * Mathf.PI);
            }

            if (_light != null)
            {
                _light.intensity = 2.5f + Mathf.Sin(time * 14f) * 0.6f;
            }
        }

        private void OnDestroy()
        {
            // Health is restored before the entry is removed. The entry is removed only if it
            // still points at this crown, since a replacement may already be registered.
            RestoreHealth();
            if (Active.TryGetValue(_viewId, out PowerForm cur) && cur == this)
            {
                Active.Remove(_viewId);
            }
        }
    }
}
