/*
 * Builds a networked, equippable orb item from a cloned vanilla item and spawns it for a summoner
 * when the ability fires. CreatePrefab must run first, because Activate needs the registered
 * prefab reference. Each spawned orb records its summoner's Photon view id, either directly on the
 * master or from instantiation data on other clients. Every frame it pulses its core and light and
 * forces the orb out of the hands of anyone not allowed to hold it. While it is out of the
 * inventory, the master or singleplayer checks ten times a second for an enemy, or optionally a
 * non-immune player, within reach; it erases the first one it finds and then destroys itself. Two
 * Harmony patches keep its custom icon in the inventory slot and block equipping by players who
 * may not hold it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ModShared;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.UI;

namespace WishDragon
{
    // The orb summoned by the erase ability: a small single-use orb that
    // erases (deletes) anything living it touches. While it is put away in the
    // inventory it is harmless; otherwise it erases enemies always, players
    // only when enabled (immune players are skipped). Only its summoner and
    // players with the ability can hold it.
    public class EraseOrb : MonoBehaviour
    {
        /// <summary>
        /// Set only by CreatePrefab; while null, Activate logs a warning and spawns nothing.
        /// </summary>
        private static PrefabRef _prefabRef;
        /// <summary>
        /// Maps an owner's view id to their latest orb. A newer orb for the same owner overwrites
        /// the entry, so OnDestroy removes it only if it still points at that orb.
        /// </summary>
        private static readonly Dictionary<int, EraseOrb> Active = new Dictionary<int, EraseOrb>();
        /// <summary>
        /// Read only for the log line in Stored; if the field cannot be found this is null and the
        /// state is logged as -1.
        /// </summary>
        private static readonly FieldInfo EquipState = AccessTools.Field(typeof(ItemEquippable), "currentState");
        /// <summary>
        /// Shared by the prefab, by every spawned orb's Start and by the UpdateUI postfix below.
        /// </summary>
        internal static Sprite Icon;

        private int _ownerId;
        private bool _registered;
        private PlayerAvatar _owner;
        private float _ownerTimer;
        private PhysGrabObject _grab;
        private ItemEquippable _equip;
        private PhotonView _view;
        private Transform _core;
        private Vector3 _coreScale;
        private Light _light;
        private float _checkTimer;
        private float _age;
        private float _hintTime;
        /// <summary>
        /// Instance id of a target mapped to the Time.time before which Mark refuses to hit it
        /// again.
        /// </summary>
        private readonly Dictionary<int, float> _erased = new Dictionary<int, float>();
        private Renderer _coreRenderer;
        /// <summary>
        /// Last result of Stored, kept so the stored/out log line is written only when the state
        /// changes.
        /// </summary>
        private bool _wasHidden;

        internal static void CreatePrefab(GameObject vanilla, Transform holder)
        {
            GameObject proto = Instantiate(vanilla, holder);
            proto.name = "Item Star Orb Erase";
            proto.transform.localPosition = Vector3.zero;
            proto.transform.localRotation = Quaternion.identity;

            ItemAttributes attributes = proto.GetComponent<ItemAttributes>();
            // Returning here leaves _prefabRef null, so no orb can ever be spawned.
            if (attributes == null || attributes.item == null)
            {
                return;
            }

            // The Item asset is cloned before it is edited, so the vanilla item's shared asset
            // keeps its own name, type and description.
            Item item = Instantiate(attributes.item);
            item.name = proto.name;
            item.itemName = Abilities.Name(AbilityId.EraseOrb);
            item.itemNameLocalized = null;
            item.description = "Erases anything living it touches. Only the one who summoned it can hold it.";
            item.itemType = SemiFunc.itemType.tool;
            item.maxAmountInShop = 0;
            item.maxPurchase = true;
            item.maxPurchaseAmount = 0;
            attributes.item = item;

            PhysGrabObjectImpactDetector breaks = proto.GetComponent<PhysGrabObjectImpactDetector>();
            if (breaks != null)
            {
                breaks.destroyDisable = true;
            }

            // The bounds are measured before the meshes are cleared; with the meshes gone first
            // there would be nothing to measure. Without bounds the core sits at the local origin.
            List<MeshFilter> filters = MeshTools.FindVisualMeshes(proto.transform);
            Vector3 coreCenter = Vector3.zero;
            if (MeshTools.LocalBounds(proto.transform, filters, out Bounds bounds))
            {
                coreCenter = bounds.center;
            }
            foreach (MeshFilter f in filters)
            {
                f.sharedMesh = null;
            }

            float size = Plugin.EraseSize.Value;
            Plugin.MakeRound(proto, coreCenter, size, false);

            Color color = Abilities.Get(AbilityId.EraseOrb).Color.Value;
            Material core = MaterialTools.Make(Plugin.Template, "Erase Orb", new Color(0.02f, 0f, 0.04f, 1f),
                0f, 0.9f, null, color * 0.6f, null, color * 3f);
            GameObject coreSphere = MeshTools.AddPart(proto.transform, "Erase Core", Plugin.UnitSphere, core);
            coreSphere.transform.localPosition = coreCenter;
            coreSphere.transform.localScale = Vector3.one * size;
            Abilities.AddLight(coreSphere.transform, color, 5f, 2.5f);

            // These steps run only if the cloned item has no ItemEquippable. The obstruction
            // layers and the equip cube are copied from the sword prefab, and each copy is skipped
            // if the sword or that part is absent. The cube is centred on the core.
            if (proto.GetComponent<ItemEquippable>() == null)
            {
                ItemEquippable equippable = proto.AddComponent<ItemEquippable>();
                GameObject sword = Resources.Load<GameObject>("Items/Item Melee Sword");
                ItemEquippable donor = sword != null ? sword.GetComponent<ItemEquippable>() : null;
                if (donor != null)
                {
                    equippable.ObstructionLayers = donor.ObstructionLayers;
                }
                Transform swordCube = sword != null ? sword.transform.Find("ItemEquipCube") : null;
                if (swordCube != null && proto.transform.Find("ItemEquipCube") == null)
                {
                    GameObject cube = Instantiate(swordCube.gameObject, proto.transform);
                    cube.name = "ItemEquipCube";
                    cube.transform.localPosition = coreCenter;
                    cube.transform.localRotation = Quaternion.identity;
                }
                Plugin.Log.LogInfo($"Erase orb made equippable (settings from sword: {donor != null}, equip cube: {swordCube != null}).");
            }

            // Inventory icon: a dark core with a bright rim, looks like the orb.
            Icon = MakeIcon(color);
            attributes.icon = Icon;
            // The equippable keeps its own icon reference, so it is set as well as the attributes
            // icon.
            ItemEquippable itemEquippable = proto.GetComponent<ItemEquippable>();
            if (itemEquippable != null)
            {
                itemEquippable.ItemIcon = Icon;
            }

            // The component is added before registration, so every networked copy of the prefab
            // carries the orb logic.
            proto.AddComponent<EraseOrb>();
            _prefabRef = Items.RegisterItem(attributes);
            Plugin.Log.LogInfo("Erase orb registered.");
        }

        /// <summary>
        /// Draws a 128 by 128 disc icon. Pixel centres map to -1..1, and the radius is scaled so
        /// that the disc edge sits at 0.9 of the half width.
        /// </summary>
        private static Sprite MakeIcon(Color color)
        {
            const int size = 128;
            Color[] pixels = new Color[size * size];
            Color dark = new Color(0.05f, 0f, 0.09f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    // Example: the centre pixel (64, 64) gives dx = dy ≈ 0.008 and a radius of
                    // about 0.012, so the colour is almost pure dark. At radius 0.5 the rim colour
                    // weight is 0.5³ = 0.125.
                    float radius = Mathf.Sqrt(dx * dx + dy * dy) / 0.9f;
                    Color pixel = Color.clear;
                    if (radius <= 1f)
                    {
                        // Solid core, bright rim, transparent around the circle.
                        pixel = Color.Lerp(dark, color, Mathf.Pow(radius, 3f));
                        // Adds a white highlight that fades out 0.25 away from (-0.3, 0.35), which
                        // lies in the upper left because texture rows start at the bottom.
                        float glint = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(dx, dy), new Vector2(-0.3f, 0.35f)) / 0.25f);
                        pixel = Color.Lerp(pixel, Color.white, glint * glint * 0.7f);
                        // Alpha stays 1 up to a radius of about 0.958 (1 - 1/24), then falls to 0
                        // at the edge, which softens the outline.
                        pixel.a = Mathf.Clamp01((1f - radius) * 24f);
                    }
                    pixels[y * size + x] = pixel;
                }
            }
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Erase Orb Icon",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            texture.SetPixels(pixels);
            // Apply uploads the pixels; without it the sprite would show the blank texture.
            texture.Apply(false, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "Erase Orb Icon";
            // The texture and sprite exist only in memory, and this flag keeps an unused-asset
            // unload from freeing them while items still reference them.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>
        /// The orb counts as stored when its core is missing, inactive or not rendered, or when its
        /// world scale drops below 0.5.
        /// </summary>
        private bool Stored()
        {
            bool hidden = _core == null || !_core.gameObject.activeInHierarchy
                || (_coreRenderer != null && !_coreRenderer.enabled) || transform.lossyScale.x < 0.5f;
            if (hidden != _wasHidden)
            {
                _wasHidden = hidden;
                int state = _equip != null && EquipState != null ? System.Convert.ToInt32(EquipState.GetValue(_equip)) : -1;
                Plugin.Log.LogInfo($"Erase orb {(hidden ? "stored" : "out")}: state {state}, grabbed {(_grab != null && _grab.grabbed)}, scale {transform.lossyScale.x:F2}.");
            }
            return hidden;
        }

        /// <summary>
        /// The flash plays for every caller, but only the master or singleplayer spawns the orb.
        /// The spawn point is half a unit along dir from origin.
        /// </summary>
        internal static void Activate(int viewId, Vector3 origin, Vector3 dir)
        {
            Flash(origin);
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            if (_prefabRef == null)
            {
                Plugin.Log.LogWarning("Erase orb prefab is missing, nothing spawned.");
                return;
            }
            try
            {
                // The summoner's view id travels as instantiation data so that every client's
                // Start can register the owner.
                GameObject go = NetworkPrefabs.SpawnNetworkPrefab(_prefabRef, origin + dir * 0.5f, Quaternion.identity, 0, new object[] { viewId });
                EraseOrb orb = go != null ? go.GetComponent<EraseOrb>() : null;
                if (orb != null)
                {
                    // On the master the owner is set here, before Start runs, so Start's fallback
                    // sees _registered and skips it.
                    orb.SetOwner(viewId);
                }
                Plugin.Log.LogInfo($"Erase orb spawned for player view {viewId}.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Erase orb spawn failed: {ex}");
            }
        }

        /// <summary>
        /// Clears the cached avatar and timer so that Owner looks the player up on the next Update.
        /// </summary>
        private void SetOwner(int viewId)
        {
            _ownerId = viewId;
            _owner = null;
            _ownerTimer = 0f;
            Active[viewId] = this;
            _registered = true;
        }

        private void Start()
        {
            _grab = GetComponent<PhysGrabObject>();
            _equip = GetComponent<ItemEquippable>();
            _view = GetComponent<PhotonView>();
            _core = transform.Find("Erase Core");
            if (_core != null)
            {
                _coreScale = _core.localScale;
                _coreRenderer = _core.GetComponent<Renderer>();
                _light = _core.GetComponentInChildren<Light>();
            }
            // Clients that did not spawn the orb take the owner from the first instantiation value
            // when it is an int.
            if (!_registered && _view != null && _view.InstantiationData != null && _view.InstantiationData.Length > 0
                && _view.InstantiationData[0] is int arg)
            {
                SetOwner(arg);
            }
            Sfx.Attach(gameObject, Sfx.Charge, 0.25f, 15f);

            // The InventorySpot can recreate the item copy with the prefab's icon
            // after spawn, so the icon is applied again when UpdateUI runs.
            if (Icon != null)
            {
                ItemAttributes attributes = GetComponent<ItemAttributes>();
                if (attributes != null)
                {
                    attributes.icon = Icon;
                }
                if (_equip != null)
                {
                    _equip.ItemIcon = Icon;
                }
            }
        }

        /// <summary>
        /// False until an owner is registered.
        /// </summary>
        internal bool IsLocalOwner()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            return _registered && me != null && me.photonView != null && me.photonView.ViewID == _ownerId;
        }

        internal bool LocalMayHold()
        {
            return IsLocalOwner() || Abilities.Has(AbilityId.EraseOrb);
        }

        /// <summary>
        /// Players whose own ability is this orb are never erased. Any exception during the lookup
        /// counts as not immune.
        /// </summary>
        private static bool Immune(PlayerAvatar player)
        {
            try
            {
                return State.AbilityOf(SemiFunc.PlayerGetSteamID(player)) == (int)AbilityId.EraseOrb;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// While no avatar is cached, the lookup by view id runs at most once a second. Once an
        /// avatar is found it is reused.
        /// </summary>
        private PlayerAvatar Owner()
        {
            _ownerTimer -= Time.deltaTime;
            if (_owner == null && _registered && _ownerTimer <= 0f)
            {
                _ownerTimer = 1f;
                _owner = SemiFunc.PlayerAvatarGetFromPhotonID(_ownerId);
            }
            return _owner;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_core != null)
            {
                // The core swells and shrinks by 6% about three times a second; the light swings
                // between 2.0 and 3.0.
                _core.localScale = _coreScale * (1f + 0.06f * Mathf.Sin(_age * 18f));
            }
            if (_light != null)
            {
                _light.intensity = 2.5f + Mathf.Sin(_age * 9f) * 0.5f;
            }

            PlayerAvatar owner = Owner();

            // The orb can never be kept by anyone else: it slips out of their
            // hands.
            PlayerAvatar local = PlayerAvatar.instance;
            // Only the local client can drop its own grab, so each client checks its own player.
            // The hint text shows at most once every two seconds.
            if (_grab != null && _grab.grabbedLocal && local != null && !LocalMayHold() && local.physGrabber != null)
            {
                local.physGrabber.OverrideGrabRelease(_view != null ? _view.ViewID : -1, 1f);
                if (Time.time > _hintTime)
                {
                    _hintTime = Time.time + 2f;
                    Color color = Abilities.Get(AbilityId.EraseOrb).Color.Value;
                    SemiFunc.UIFocusText("Only players with " + Abilities.Name(AbilityId.EraseOrb) + " can hold this", color, Color.white, 2f);
                }
            }

            bool stored = Stored();
            if (_light != null)
            {
                _light.enabled = !stored;
            }
            if (stored)
            {
                // Put back in the inventory: harmless until it is taken out again.
                return;
            }
            // Only the master or singleplayer decides erasing, and only inside a level.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                return;
            }
            _checkTimer -= Time.deltaTime;
            if (_checkTimer > 0f)
            {
                return;
            }
            // Checks are throttled to once every 0.1 s.
            _checkTimer = 0.1f;

            Vector3 pos = _core != null ? _core.position : transform.position;
            // Example: an EraseSize of 0.4 gives a reach of 0.2. An enemy is then hit within 1.1
            // of the segment from one unit below to one unit above its position; a player is hit
            // within 0.65 of the segment from 0.1 to 1.7 above their feet.
            float reach = Plugin.EraseSize.Value * 0.5f;

            // Enemies always erase.
            foreach (Abilities.Target target in Abilities.Enemies())
            {
                if (DistanceToBody(pos, target.Position + Vector3.down, target.Position + Vector3.up) > reach + 0.9f || target.Health == null)
                {
                    continue;
                }
                // Mark comes after the distance test, so the three-second cooldown starts only for
                // targets that are in reach.
                if (!Mark(target.Enemy.GetInstanceID()))
                {
                    continue;
                }
                Vector3 away = target.Position - pos;
                // If the orb sits exactly on the target, the direction falls back to up instead of
                // normalising a zero vector.
                target.Health.Hurt(999999, away.sqrMagnitude > 0.001f ? away.normalized : Vector3.up);
                Plugin.Log.LogInfo("Erase orb erased an enemy.");
                Flash(target.Position);
                Vanish();
                // Returning right after the first erase means one orb takes at most one target.
                return;
            }

            // Players erase only when enabled; immune players are skipped.
            if (!Plugin.EraseHitsPlayers.Value || owner == null)
            {
                return;
            }
            foreach (PlayerAvatar other in Abilities.OtherPlayers(owner))
            {
                if (Immune(other))
                {
                    continue;
                }
                Vector3 centre = Abilities.Center(other);
                Transform t = other.playerTransform != null ? other.playerTransform : other.transform;
                // The short-circuit runs Mark only when the player is within reach.
                if (DistanceToBody(pos, t.position + Vector3.up * 0.1f, t.position + Vector3.up * 1.7f) > reach + 0.45f
                    || !Mark(other.GetInstanceID()))
                {
                    continue;
                }
                Abilities.KillPlayer(other);
                Plugin.Log.LogInfo("Erase orb erased a player.");
                Flash(centre);
                Vanish();
                return;
            }
        }

        // Closest distance from a point to the capsule segment between two ends.
        private static float DistanceToBody(Vector3 point, Vector3 bottom, Vector3 top)
        {
            Vector3 seg = top - bottom;
            // t is the projection of the point onto the segment, clamped to its ends; the Max
            // guards a zero-length segment. Example: bottom (0,0,0), top (0,2,0) and point (1,3,0)
            // give t = clamp(6/4) = 1, so the closest point is (0,2,0) at a distance of about
            // 1.41.
            float t = Mathf.Clamp01(Vector3.Dot(point - bottom, seg) / Mathf.Max(0.0001f, seg.sqrMagnitude));
            return Vector3.Distance(point, bottom + seg * t);
        }

        private bool _vanished;

        /// <summary>
        /// Disabling the component stops Update from finding another target. The grab object's own
        /// destroy path is used when one exists.
        /// </summary>
        private void Vanish()
        {
            if (_vanished)
            {
                return;
            }
            _vanished = true;
            enabled = false;
            if (_grab != null)
            {
                _grab.DestroyPhysGrabObject();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Returns true and starts a three-second cooldown for this id; while that cooldown runs it
        /// returns false.
        /// </summary>
        private bool Mark(int id)
        {
            if (_erased.TryGetValue(id, out float until) && Time.time < until)
            {
                return false;
            }
            _erased[id] = Time.time + 3f;
            return true;
        }

        /// <summary>
        /// Plays the blast sound from a temporary object that is destroyed after two seconds; it
        /// runs on whichever client calls it.
        /// </summary>
        private static void Flash(Vector3 position)
        {
            GameObject flash = new GameObject("Erase Flash") { transform = { position = position } };
            Sfx.Attach(flash, Sfx.Blast, 0.5f, 30f);
            Destroy(flash, 2f);
        }

        private void OnDestroy()
        {
            if (_registered && Active.TryGetValue(_ownerId, out EraseOrb cur) && cur == this)
            {
                Active.Remove(_ownerId);
            }
        }
    }

    // The spot repaints the held item's icon from the ItemAttributes of the
    // networked copy, which may wait for the master client: keep the orb icon
    // on for the local player.
    [HarmonyPatch(typeof(InventorySpot), "UpdateUI")]
    internal static class EraseOrbIconPatch
    {
        /// <summary>
        /// Gives direct access to InventorySpot's private inventoryIcon image.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventorySpot, UnityEngine.UI.Image> IconRef =
            AccessTools.FieldRefAccess<InventorySpot, UnityEngine.UI.Image>("inventoryIcon");

        [HarmonyPostfix]
        private static void Postfix(InventorySpot __instance)
        {
            try
            {
                ItemEquippable item = __instance.CurrentItem;
                if (item == null || EraseOrb.Icon == null || item.GetComponent<EraseOrb>() == null)
                {
                    return;
                }
                item.ItemIcon = EraseOrb.Icon;
                Image icon = IconRef(__instance);
                if (icon == null)
                {
                    return;
                }
                icon.sprite = EraseOrb.Icon;
                icon.enabled = true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug($"Erase orb icon failed: {ex.Message}");
            }
        }
    }

    // Only the summoner and players with the erase ability may take the orb
    // out of the inventory.
    [HarmonyPatch(typeof(ItemEquippable), "RequestEquip")]
    internal static class EraseOrbEquipPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemEquippable __instance)
        {
            EraseOrb orb = __instance != null ? __instance.GetComponent<EraseOrb>() : null;
            // Returning false skips the original RequestEquip, so a player who may not hold the
            // orb cannot equip it; any other item passes through.
            return orb == null || orb.LocalMayHold();
        }
    }
}
