/*
 * Runs the wish-granted abilities. Each player has one ability number kept in State. A local
 * controller turns holding and releasing the ability key into charge, cancel and use messages, and
 * those messages trigger the effects. SendCharge, SendCancel and SendUse all go through Send. In a
 * multiplayer room Send raises a Photon event to every client, the sender included; otherwise it
 * calls Dispatch directly, so effects run through Dispatch in both cases. Receivers drop events
 * whose sender does not own the named PhotonView or whose player does not currently hold that
 * ability. Dispatch clears the player's charge effect before starting a new one or firing.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using ModShared;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WishDragon
{
    /// <summary>
    /// Static hub shared by the controller and the effect classes. Get throws for an id missing
    /// from Configs, while Dispatch silently ignores such ids.
    /// </summary>
    internal static class Abilities
    {
        internal static AbilityConfig Get(AbilityId id) => Configs[id];

        /// <summary>
        /// Compares against the cached LocalAbility, which the controller refreshes every half
        /// second, not against State directly.
        /// </summary>
        internal static bool Has(AbilityId id) => LocalAbility == (int)id;

        /// <summary>
        /// Looks up the stored ability by the local avatar's Steam ID, or returns -1 when there is
        /// no local avatar yet.
        /// </summary>
        internal static int ReadLocalAbility() =>
            PlayerAvatar.instance is { } avatar ? State.AbilityOf(SemiFunc.PlayerGetSteamID(avatar)) : -1;

        /// <summary>
        /// Records the ability under the wisher's Steam ID. Other clients read it back through
        /// State.AbilityOf, which SentByHolder checks before accepting any ability event.
        /// </summary>
        internal static void Grant(AbilityId id, PlayerAvatar who)
        {
            if (who == null)
            {
                Plugin.Log.LogWarning("Ability wish: could not tell who made the wish, nobody got the ability.");
                return;
            }

            State.SetAbility(SemiFunc.PlayerGetSteamID(who), (int)id);
        }

        internal static string Name(AbilityId id) => Get(id).Name.Value;

        internal static string KeyHint(AbilityId id) => $"hold [{Plugin.AbilityKey.Value}], then release";

        // ── network ──
        private const byte EventCode = 144;
        /// <summary>
        /// Message kinds carried in slot 0 of the payload. The payload is always {kind, ability id,
        /// view id, origin, direction}.
        /// </summary>
        private const int KindCharge = 0, KindCancel = 1, KindUse = 2;

        /// <summary>
        /// Without this registration remote ability events are never handled, though single-player
        /// still works because Send calls Dispatch directly.
        /// </summary>
        internal static void RegisterNetwork() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

        private static void OnEvent(EventData data)
        {
            if (data.Code != EventCode)
            {
                return;
            }

            try
            {
                // Payloads that are too short are dropped. A wrong element type makes the casts
                // below throw, and the catch turns that into a logged error.
                if (data.CustomData is not object[] d || d.Length < 5)
                {
                    return;
                }

                var id = (AbilityId)(int)d[1];
                int viewId = (int)d[2];
                // An event is only acted on if its sender owns the view it names and that player
                // currently holds the ability.
                if (!SentByHolder(data.Sender, viewId, id))
                {
                    return;
                }

                Dispatch((int)d[0], id, viewId, (Vector3)d[3], (Vector3)d[4]);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Ability event failed: {e}");
            }
        }

        /// <summary>
        /// Makes two checks: the PhotonView's owner must be the actor that raised the event, and
        /// the avatar behind that view must hold this ability per State. Events for someone else's
        /// view, or for an ability the player no longer holds, return false.
        /// </summary>
        private static bool SentByHolder(int sender, int viewId, AbilityId id)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view == null || view.OwnerActorNr != sender)
            {
                return false;
            }

            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            return avatar != null && State.AbilityOf(SemiFunc.PlayerGetSteamID(avatar)) == (int)id;
        }

        private static void Send(int kind, AbilityId id, int viewId, Vector3 origin, Vector3 dir)
        {
            // Outside a Photon room an event would reach no one, so the effect is dispatched
            // locally. Inside a room, ReceiverGroup.All also delivers the event back to the
            // sender, which then dispatches it in OnEvent like everyone else.
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                PhotonNetwork.RaiseEvent(EventCode,
                    new object[] { kind, (int)id, viewId, origin, dir },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All },
                    SendOptions.SendReliable);
            }
            else
            {
                Dispatch(kind, id, viewId, origin, dir);
            }
        }

        internal static void SendCharge(AbilityId id, int viewId) => Send(KindCharge, id, viewId, Vector3.zero, Vector3.zero);
        internal static void SendCancel(AbilityId id, int viewId) => Send(KindCancel, id, viewId, Vector3.zero, Vector3.zero);
        internal static void SendUse(AbilityId id, int viewId, Vector3 origin, Vector3 dir) => Send(KindUse, id, viewId, origin, dir);

        private static void Dispatch(int kind, AbilityId id, int viewId, Vector3 origin, Vector3 dir)
        {
            // Without Plugin.Template nothing can be drawn, so the message is dropped.
            if (!Configs.TryGetValue(id, out var cfg) || Plugin.Template == null)
            {
                return;
            }

            Color color = cfg.Color.Value;
            // Stopping first makes every kind end the previous charge: a cancel needs nothing
            // more, a charge replaces it with a fresh effect, and a use clears it before firing.
            ChargeFx.Stop(viewId);

            if (kind == KindCharge)
            {
                // PowerForm charges as a flattened disc around the body, and the other abilities
                // as a ball at the aim point.
                ChargeFx.Start(viewId, color, cfg.ChargeTime.Value, id == AbilityId.PowerForm);
                return;
            }

            if (kind != KindUse)
            {
                return;
            }

            // An id that has a config but no case here only stops the charge effect.
            switch (id)
            {
                case AbilityId.Beam: BeamFx.Fire(viewId, origin, dir, color, false); break;
                case AbilityId.ChocolateBeam: BeamFx.Fire(viewId, origin, dir, color, true); break;
                case AbilityId.PowerForm: PowerForm.Activate(viewId, color); break;
                case AbilityId.EraseOrb: EraseOrb.Activate(viewId, origin, dir); break;
            }
        }

        /// <summary>
        /// Holds one AbilityConfig per AbilityId. The controller walks it every frame for cooldowns
        /// and key checks, and each config's CooldownLeft is runtime state changed there.
        /// </summary>
        internal static readonly Dictionary<AbilityId, AbilityConfig> Configs = new Dictionary<AbilityId, AbilityConfig>();

        /// <summary>
        /// -1 means no ability. Announce writes it, and Tick resets it when the local avatar is
        /// gone.
        /// </summary>
        internal static int LocalAbility = -1;

        private static readonly Dictionary<Color, Material> GlowMaterials = new Dictionary<Color, Material>();
        /// <summary>
        /// Caches one material per colour. A cached material that Unity has destroyed compares
        /// equal to null and is rebuilt. The first colour passed is the ability colour moved 60%
        /// toward white, so pure red (1,0,0) becomes (1,0.6,0.6).
        /// </summary>
        internal static Material Glow(Color c)
        {
            if (!GlowMaterials.TryGetValue(c, out var mat) || mat == null)
            {
                mat = MaterialTools.Make(Plugin.Template, "Ability Glow", Color.Lerp(c, Color.white, 0.6f), 0.0f, 0.3f, null, c * 4f, null, c);
                GlowMaterials[c] = mat;
            }

            return mat;
        }

        /// <summary>
        /// SetParent with worldPositionStays false puts the light at the parent's origin, so it
        /// moves with the effect. The light casts no shadows.
        /// </summary>
        internal static Light AddLight(Transform parent, Color color, float range, float intensity)
        {
            var light = new GameObject("Light").AddComponent<Light>();
            light.transform.SetParent(parent, false);
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>Where the ability points: the camera for its owner, the body for everyone else.</summary>
        internal static void Aim(PlayerAvatar player, out Vector3 origin, out Vector3 dir)
        {
            var cam = Camera.main;
            // Camera.main belongs to the local player, so only their own avatar aims with it. The
            // origin is 0.7 m ahead of the camera and 0.25 m below it.
            if (player == PlayerAvatar.instance && cam != null)
            {
                dir = cam.transform.forward;
                origin = cam.transform.position + dir * 0.7f - cam.transform.up * 0.25f;
                return;
            }

            // Other avatars aim along their body transform, starting 0.9 m up and 0.6 m forward.
            Transform t = player.playerTransform != null ? player.playerTransform : player.transform;
            dir = t.forward;
            origin = t.position + Vector3.up * 0.9f + dir * 0.6f;
        }

        /// <summary>
        /// Point 0.7 m above the body transform. It is used as the hit test point for players and
        /// as the chocolate spawn point.
        /// </summary>
        internal static Vector3 Center(PlayerAvatar player) =>
            (player.playerTransform != null ? player.playerTransform : player.transform).position + Vector3.up * 0.7f;

        /// <summary>
        /// Harmony accessors that read these fields by name: Enemy on EnemyParent, Health on Enemy,
        /// and deadSet on PlayerAvatar.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemy = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
        private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> EnemyHealthRef = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

        /// <summary>
        /// Snapshot of one live enemy taken when Enemies() ran. Health may be null, and Position is
        /// the centre transform when the enemy has one.
        /// </summary>
        internal struct Target
        {
            public EnemyParent Parent;
            public Enemy Enemy;
            public EnemyHealth Health;
            public Vector3 Position;
        }

        /// <summary>
        /// Returns an empty list when there is no director or spawn list. It skips null parents and
        /// enemies that are missing or inactive in the hierarchy.
        /// </summary>
        internal static List<Target> Enemies()
        {
            var list = new List<Target>();
            if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
            {
                return list;
            }

            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent == null)
                {
                    continue;
                }

                Enemy e = ParentEnemy(parent);
                if (e == null || !e.gameObject.activeInHierarchy)
                {
                    continue;
                }

                list.Add(new Target
                {
                    Parent = parent,
                    Enemy = e,
                    Health = EnemyHealthRef(e),
                    Position = e.CenterTransform != null ? e.CenterTransform.position : e.transform.position,
                });
            }

            return list;
        }

        /// <summary>
        /// Returns every player except the given one, leaving out nulls and anyone whose deadSet
        /// flag is true.
        /// </summary>
        internal static List<PlayerAvatar> OtherPlayers(PlayerAvatar except)
        {
            var list = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p != null && p != except && !DeadSet(p))
                {
                    list.Add(p);
                }
            }

            return list;
        }

        internal static void KillPlayer(PlayerAvatar player)
        {
            // Does nothing for a null player or one without playerHealth. Otherwise a single
            // HurtOther hit of 999999 at Center is the kill the chocolate beam uses.
            if (player == null || player.playerHealth == null)
            {
                return;
            }

            player.playerHealth.HurtOther(999999, Center(player), false, -1, false);
        }
    }

    /// <summary>
    /// Per-client input and HUD component. It turns the ability key into charge, cancel and use
    /// messages for the local player and announces a newly received ability.
    /// </summary>
    public class AbilityController : MonoBehaviour
    {
        /// <summary>
        /// Longest hold in seconds. Reaching it ends the charge as if the key had been released.
        /// </summary>
        internal const float MaxHold = 4f;

        /// <summary>
        /// Marks 'not yet read', which is distinct from -1 (no ability). The first read after the
        /// avatar appears therefore only records the value instead of announcing it.
        /// </summary>
        private const int Unknown = -2;
        private int _known = Unknown;
        private float _pollTimer;
        /// <summary>
        /// The config being charged, or null when idle. Together with _charge it is the whole
        /// charge state.
        /// </summary>
        private AbilityConfig _active;
        private float _charge;
        /// <summary>
        /// The charge shout split on '-'. _shoutIndex is the next part to say.
        /// </summary>
        private string[] _shoutParts = new string[0];
        private int _shoutIndex;
        /// <summary>
        /// Copied from Tick each frame so that OnGUI can use them without its own lookups.
        /// </summary>
        private bool _inLevel;
        private int _viewId;
        private GUIStyle _hudStyle;
        private static Texture2D _white;

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Ability update failed: {e.Message}");
            }
        }

        private void Tick()
        {
            // Cooldowns count down every frame, even outside a level, and may dip below zero. Only
            // values above zero count as cooling down.
            foreach (AbilityConfig cfg in Abilities.Configs.Values)
            {
                if (cfg.CooldownLeft > 0f)
                {
                    cfg.CooldownLeft -= Time.deltaTime;
                }
            }

            PlayerAvatar me = PlayerAvatar.instance;
            bool inLevel = me != null && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel();
            int viewId = me != null && me.photonView != null ? me.photonView.ViewID : 0;

            if (me == null)
            {
                // With no avatar the ability is forgotten and the sentinel restored, so the next
                // avatar's first read is not announced as new.
                _known = Unknown;
                Abilities.LocalAbility = -1;
            }
            else
            {
                _pollTimer -= Time.deltaTime;
                if (_pollTimer <= 0f)
                {
                    // State is polled every 0.5 s rather than every frame, so a new grant can take
                    // up to half a second to reach LocalAbility.
                    _pollTimer = 0.5f;
                    Announce();
                }
            }

            _inLevel = inLevel;
            _viewId = viewId;

            if (!inLevel)
            {
                // Leaving a level mid-charge sends a cancel so that every client drops the charge
                // effect.
                if (_active != null && me != null)
                {
                    Abilities.SendCancel(_active.Id, viewId);
                }

                _active = null;
                return;
            }

            bool canUse = !SemiFunc.IsSpectating() && SemiFunc.NoTextInputsActive() && !WishMenu.IsOpen && Keyboard.current != null;

            if (_active == null)
            {
                if (!canUse)
                {
                    return;
                }

                // Starts the first config that the player holds, that is off cooldown and whose
                // key is down. The break means at most one charge begins per frame.
                foreach (AbilityConfig cfg in Abilities.Configs.Values)
                {
                    if (!Abilities.Has(cfg.Id) || cfg.CooldownLeft > 0f || !Keyboard.current[Plugin.AbilityKey.Value].isPressed)
                    {
                        continue;
                    }

                    _active = cfg;
                    _charge = 0f;
                    Abilities.SendCharge(cfg.Id, viewId);
                    // A shout of 'Ka-me-ha' gives three parts. Empty pieces from doubled or
                    // trailing dashes are dropped.
                    _shoutParts = (cfg.ChargeShout.Value ?? "").Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    _shoutIndex = 0;
                    // Part 0 is due at charge 0, so the first part is said in the same frame the
                    // charge starts.
                    SayNextPart(me);
                    break;
                }

                return;
            }

            AbilityConfig active = _active;
            // Losing canUse, for example by opening the wish menu, typing or spectating, counts as
            // letting go.
            bool held = canUse && Keyboard.current[Plugin.AbilityKey.Value].isPressed;
            _charge += Time.deltaTime;
            SayNextPart(me);

            bool charged = _charge >= active.ChargeTime.Value;
            // Keeps charging while the key is held, but only up to MaxHold. After 4 s the charge
            // ends even if the key is still down.
            if (held && _charge < MaxHold)
            {
                return;
            }

            _active = null;

            // Fires only if the charge time was reached. With a 1.5 s charge time, releasing at
            // 1.0 s cancels and sets a 0.5 s cooldown, while releasing at 1.6 s fires and starts
            // the full configured cooldown.
            if (charged && canUse)
            {
                Abilities.Aim(me, out Vector3 origin, out Vector3 dir);
                Abilities.SendUse(active.Id, viewId, origin, dir);
                Shout(me, active.FireShout.Value);
                active.CooldownLeft = active.Cooldown.Value;
            }
            else
            {
                Abilities.SendCancel(active.Id, viewId);
                active.CooldownLeft = 0.5f;
            }
        }

        /// <summary>
        /// Spreads the shout parts evenly over the charge: part i is said once _charge reaches i ×
        /// ChargeTime / parts. With a 3 s charge and three parts, they come at 0, 1 and 2 s. Each
        /// call says at most one part, so parts that fall due together come out on later frames.
        /// </summary>
        private void SayNextPart(PlayerAvatar me)
        {
            if (_active == null || _shoutIndex >= _shoutParts.Length)
            {
                return;
            }

            float step = _active.ChargeTime.Value / _shoutParts.Length;
            if (_charge < _shoutIndex * step)
            {
                return;
            }

            Shout(me, _shoutParts[_shoutIndex].Trim());
            _shoutIndex++;
        }

        private void OnGUI()
        {
            // Draws only during Repaint, so the panel is drawn once per frame. It also needs the
            // player in a level and the HUD setting on.
            if (!_inLevel || !Plugin.ShowHud.Value || Event.current.type != EventType.Repaint)
            {
                return;
            }

            int local = Abilities.LocalAbility;
            if (local < 0 || !Abilities.Configs.TryGetValue((AbilityId)local, out AbilityConfig cfg))
            {
                return;
            }

            if (WishMenu.IsOpen || SemiFunc.IsSpectating())
            {
                return;
            }

            float powerLeft = cfg.Id == AbilityId.PowerForm ? PowerForm.Remaining(_viewId) : 0f;
            float powerMax = Plugin.PowerDuration.Value;
            string status;
            float progress;
            Color accent = cfg.Color.Value;

            // Status is chosen by priority: charging, then PowerForm time left, then cooldown,
            // then ready. The Max(0.1) guards keep a zero setting from dividing by zero.
            if (_active == cfg)
            {
                progress = Mathf.Clamp01(_charge / Mathf.Max(0.1f, cfg.ChargeTime.Value));
                status = progress >= 1f ? "RELEASE!" : "CHARGING";
                accent = Color.Lerp(accent, Color.white, progress >= 1f ? 0.6f : 0.2f);
            }
            else if (powerLeft > 0f)
            {
                progress = Mathf.Clamp01(powerLeft / Mathf.Max(0.1f, powerMax));
                status = $"ACTIVE {Mathf.CeilToInt(powerLeft)}s";
            }
            else if (cfg.CooldownLeft > 0f)
            {
                // The bar fills as the cooldown runs down, so 3 s left of a 10 s cooldown shows
                // 70%.
                progress = 1f - Mathf.Clamp01(cfg.CooldownLeft / Mathf.Max(0.1f, cfg.Cooldown.Value));
                status = $"{Mathf.CeilToInt(cfg.CooldownLeft)}s";
                accent = new Color(0.55f, 0.55f, 0.6f, 1f);
            }
            else
            {
                progress = 1f;
                status = "READY";
            }

            // Sizes scale with screen height relative to 1080. At 1440 the 340×54 panel becomes
            // about 453×72, inset from the bottom-right corner by a scaled 28 px.
            float scale = Screen.height / 1080f;
            float width = 340f * scale;
            float height = 54f * scale;
            var panel = new Rect(Screen.width - width - 28f * scale, Screen.height - height - 28f * scale, width, height);

            if (_white == null)
            {
                _white = Texture2D.whiteTexture;
            }

            if (_hudStyle == null)
            {
                _hudStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = false };
            }

            _hudStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(19f * scale));

            Color oldColor = GUI.color;

            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(panel, _white);

            float pad = 6f * scale;
            float barH = 9f * scale;
            var bar = new Rect(panel.x + pad, panel.yMax - pad - barH, panel.width - pad * 2f, barH);
            GUI.color = new Color(1f, 1f, 1f, 0.15f);
            GUI.DrawTexture(bar, _white);
            GUI.color = accent;
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * progress, bar.height), _white);

            var label = new Rect(panel.x, panel.y + 2f * scale, panel.width, panel.height - barH - pad);
            // The text is drawn twice, first as a near-black copy offset by a scaled 1.5 px and
            // then in colour on top, which gives a drop shadow.
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(label.x + 1.5f * scale, label.y + 1.5f * scale, label.width, label.height), Label(cfg, status), _hudStyle);
            GUI.color = Color.Lerp(accent, Color.white, 0.35f);
            GUI.Label(label, Label(cfg, status), _hudStyle);

            // GUI.color is global IMGUI state, so it is restored for other OnGUI code.
            GUI.color = oldColor;
        }

        private static string Label(AbilityConfig cfg, string status) => $"[{Plugin.AbilityKey.Value}] {cfg.Name.Value}  -  {status}";

        private static void Shout(PlayerAvatar me, string text)
        {
            // Blank text is skipped. A failed chat send is only logged at debug level.
            if (me == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            try
            {
                me.ChatMessageSend(text, "");
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Shout failed: {e.Message}");
            }
        }

        /// <summary>
        /// Refreshes LocalAbility. The big message and key hint appear only when the value changes
        /// after the first read, and only to an id that has a config. Losing the ability, or a
        /// change to an id without a config, just updates _known.
        /// </summary>
        private void Announce()
        {
            int ability = Abilities.ReadLocalAbility();
            Abilities.LocalAbility = ability;
            if (_known == Unknown)
            {
                _known = ability;
                return;
            }

            if (ability == _known)
            {
                return;
            }

            _known = ability;
            if (ability < 0 || !Abilities.Configs.ContainsKey((AbilityId)ability))
            {
                return;
            }

            var id = (AbilityId)ability;
            SemiFunc.UIBigMessage("NEW ABILITY: " + Abilities.Name(id).ToUpperInvariant(), "{!}", 25f, Plugin.DragonAccent.Value, Color.white);
            SemiFunc.UIFocusText(Abilities.Name(id) + ": " + Abilities.KeyHint(id), Plugin.DragonAccent.Value, Color.white, 8f);
        }
    }

    /// <summary>Follows whoever is using an ability and grows while they charge it.</summary>
    public class ChargeFx : MonoBehaviour
    {
        /// <summary>
        /// Holds one charge object per PhotonView id. Dispatch calls Stop before Start, so an older
        /// object is destroyed before its entry is replaced.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Active = new Dictionary<int, GameObject>();

        private PlayerAvatar _player;
        private Light _light;
        private float _chargeTime;
        private bool _aroundBody;
        private float _age;

        /// <summary>
        /// Builds a glowing sphere with a light and a charge sound for the avatar behind viewId.
        /// Nothing is created when no avatar matches the view.
        /// </summary>
        internal static void Start(int viewId, Color color, float chargeTime, bool aroundBody)
        {
            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            if (avatar == null)
            {
                return;
            }

            var go = new GameObject("Ability Charge");
            MeshTools.AddPart(go.transform, "Ball", Plugin.UnitSphere, Abilities.Glow(color));

            var fx = go.AddComponent<ChargeFx>();
            fx._player = avatar;
            fx._light = Abilities.AddLight(go.transform, color, 2.0f, 0.5f);
            // The 0.1 s floor keeps the ramp in Update from dividing by zero.
            fx._chargeTime = Mathf.Max(0.1f, chargeTime);
            fx._aroundBody = aroundBody;

            Sfx.Attach(go, Sfx.Charge, 0.6f, 25f);
            Active[viewId] = go;
        }

        internal static void Stop(int viewId)
        {
            // The object may already have destroyed itself, so the entry is removed either way.
            if (Active.TryGetValue(viewId, out GameObject go) && go != null)
            {
                Destroy(go);
            }

            Active.Remove(viewId);
        }

        private void Update()
        {
            if (_player == null)
            {
                Destroy(gameObject);
                return;
            }

            _age += Time.deltaTime;
            // A 5 s lifetime, longer than MaxHold, removes the effect if no stop message arrives.
            if (_age > 5f)
            {
                Destroy(gameObject);
                return;
            }

            // power goes from 0 to 1 over the charge time. flicker swings ±12% and speeds up from
            // 10 to 40 rad/s as the charge fills, reaching 25 rad/s halfway.
            float power = Mathf.Clamp01(_age / _chargeTime);
            float flicker = 1f + 0.12f * Mathf.Sin(_age * Mathf.Lerp(10f, 40f, power));

            if (_aroundBody)
            {
                Transform t = _player.playerTransform != null ? _player.playerTransform : _player.transform;
                transform.position = t.position + Vector3.up * 0.1f;
                // PowerForm shows a flattened disc at the feet whose width grows from 0.3 to 1.6,
                // with a height 15% of that.
                transform.localScale = new Vector3(1f, 0.15f, 1f) * Mathf.Lerp(0.3f, 1.6f, power) * flicker;
            }
            else
            {
                // Other abilities show a ball at the aim origin, which follows the camera for the
                // owner and the body for everyone else.
                Abilities.Aim(_player, out Vector3 origin, out _);
                transform.position = origin;
                transform.localScale = Vector3.one * Mathf.Lerp(0.06f, 0.38f, power) * flicker;
            }

            // The light grows with the charge, from range 2 to 6 and intensity 0.5 to 3.5.
            _light.range = Mathf.Lerp(2f, 6f, power);
            _light.intensity = Mathf.Lerp(0.5f, 3.5f, power) * flicker;
        }
    }
}
