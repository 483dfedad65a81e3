/*
 * Registers the mod with BepInEx, binds all configuration, and at load builds seven numbered orb
 * items from one base game item, swapping its collider for a sphere and its look for a generated
 * material before registering each one with REPOLib. Awake binds config before CreateOrbs because
 * orb creation reads the name and colors. Creation errors are caught and only logged, so the
 * Harmony patches, network registration and the persistent ability object are still set up. Items
 * and materials live in static arrays indexed by orb number minus one, and RecolorOrbs rewrites
 * those materials in place.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WishDragon
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(REPOLib.MyPluginInfo.PLUGIN_GUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(MenuLib.MyPluginInfo.PLUGIN_GUID, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Beltevo.WishDragon";
        public const string Name = "WishDragon";
        public const string Version = "0.1.9";

        /// <summary>
        /// Each orb owns one bit, so a mask with all seven set is (1 &lt;&lt; 7) - 1 = 127, binary
        /// 1111111.
        /// </summary>
        public const int OrbCount = 7;
        public const int FullMask = (1 << OrbCount) - 1;

        /// <summary>
        /// Every orb prefab and item is named with this prefix followed by its number. IsOrbItem
        /// recognizes orbs only through an ordinal match on this prefix, so both sides must keep
        /// using it.
        /// </summary>
        internal const string ItemPrefix = "Item Star Orb ";
        private const string BasePrefabPath = "Items/Item Power Crystal";

        internal static ManualLogSource Log;

        internal static ConfigEntry<string> OrbName;
        internal static ConfigEntry<Color> OrbColor;
        internal static ConfigEntry<Color> StarColor;
        internal static ConfigEntry<int> MinOrbs;
        internal static ConfigEntry<int> MaxOrbs;
        internal static ConfigEntry<float> InsertDistance;
        internal static ConfigEntry<int> AltarWall;
        internal static ConfigEntry<float> AltarHeight;
        internal static ConfigEntry<float> AltarSideOffset;
        internal static ConfigEntry<float> StarGlow;

        internal static ConfigEntry<string> SummonPhrase;
        internal static ConfigEntry<string> DragonName;
        internal static ConfigEntry<Color> DragonColor;
        internal static ConfigEntry<Color> DragonAccent;
        internal static ConfigEntry<Color> DragonEyes;
        internal static ConfigEntry<float> DragonScale;
        internal static ConfigEntry<int> WishMoney;

        internal static ConfigEntry<Key> AbilityKey;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<int> BeamDamage;
        internal static ConfigEntry<int> BeamDamagePerStrength;
        internal static ConfigEntry<float> BeamRange;
        internal static ConfigEntry<float> BeamWidth;
        internal static ConfigEntry<int> PowerMultiplier;
        internal static ConfigEntry<float> PowerDuration;
        internal static ConfigEntry<float> EraseSize;
        internal static ConfigEntry<bool> EraseHitsPlayers;
        internal static ConfigEntry<bool> ChocolateHitsPlayers;
        internal static ConfigEntry<float> ChocolateEnemyAway;

        /// <summary>
        /// Slot n - 1 holds orb n. CreateOrbs fills these, and a slot stays null for any orb it did
        /// not reach.
        /// </summary>
        internal static readonly Item[] OrbItems = new Item[OrbCount];
        internal static readonly Material[] OrbMaterials = new Material[OrbCount];

        /// <summary>
        /// The base for every orb material. It stays null if CreateOrbs found no template, and
        /// RecolorOrbs checks this before doing anything.
        /// </summary>
        internal static Material Template;
        /// <summary>
        /// Sphere of radius 0.5, one unit across, so scaling a part by the orb diameter gives that
        /// diameter directly.
        /// </summary>
        internal static Mesh UnitSphere;

        /// <summary>
        /// Unity calls this once when the plugin loads. The order below matters because CreateOrbs
        /// and the sync setup read entries bound here.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            OrbName = Config.Bind("Orbs", "Name", "Star Orb",
                "Name of the orbs shown in game (the star count is added after it).");
            OrbColor = Config.Bind("Orbs", "OrbColor", new Color(0.8f, 0.08f, 0.08f, 1f),
                "Color of the orb.");
            StarColor = Config.Bind("Orbs", "StarColor", new Color(1f, 0.8f, 0.2f, 1f),
                "Color of the stars inside the orb.");
            // The range validator keeps both per-level counts between 0 and 7, the number of orbs.
            MinOrbs = Config.Bind("Orbs", "MinPerLevel", 0,
                new ConfigDescription("Minimum missing orbs hidden in each level.",
                    new AcceptableValueRange<int>(0, OrbCount)));
            MaxOrbs = Config.Bind("Orbs", "MaxPerLevel", 3,
                new ConfigDescription("Maximum missing orbs hidden in each level.",
                    new AcceptableValueRange<int>(0, OrbCount)));
            InsertDistance = Config.Bind("Altar", "InsertDistance", 1.1f,
                new ConfigDescription("How close (meters) an orb must be to the altar to be inserted.",
                    new AcceptableValueRange<float>(0.3f, 5f)));
            AltarWall = Config.Bind("Altar", "Wall", 0,
                new ConfigDescription("Which truck wall the altar hangs on. 0 = automatic, 1, 2, 3... = try another wall.",
                    new AcceptableValueRange<int>(0, 20)));
            AltarHeight = Config.Bind("Altar", "Height", 1.4f,
                new ConfigDescription("Height of the altar center above the truck floor.",
                    new AcceptableValueRange<float>(0.3f, 4f)));
            AltarSideOffset = Config.Bind("Altar", "SideOffset", 0f,
                new ConfigDescription("Moves the altar left/right along the wall (meters).",
                    new AcceptableValueRange<float>(-5f, 5f)));
            StarGlow = Config.Bind("Orbs", "StarGlow", 1.3f,
                new ConfigDescription("How strongly the stars inside the orb glow.",
                    new AcceptableValueRange<float>(0f, 6f)));

            SummonPhrase = Config.Bind("Dragon", "SummonPhrase", "wake up chubuk",
                "What a player must type in chat to summon the dragon once all seven orbs are in the altar. " +
                "The host's setting is used.");
            DragonName = Config.Bind("Dragon", "Name", "Chubuk",
                "Name of the dragon shown in messages.");
            DragonColor = Config.Bind("Dragon", "BodyColor", new Color(0.1f, 0.3f, 0.85f, 1f),
                "Color of the dragon's body.");
            DragonAccent = Config.Bind("Dragon", "AccentColor", new Color(1f, 0.8f, 0.2f, 1f),
                "Color of the dragon's horns and spines.");
            DragonEyes = Config.Bind("Dragon", "EyeColor", new Color(0.2f, 1f, 1f, 1f),
                "Color of the dragon's eyes.");
            DragonScale = Config.Bind("Dragon", "Scale", 1f,
                new ConfigDescription("Size of the dragon.",
                    new AcceptableValueRange<float>(0.3f, 4f)));
            WishMoney = Config.Bind("Wishes", "Money", 50,
                new ConfigDescription("How much money (in thousands) the riches wish gives.",
                    new AcceptableValueRange<int>(1, 1000)));

            AbilityKey = Config.Bind("Abilities", "Key", Key.Z,
                "Hold this key to charge your ability, release to use it. " +
                "Each player has one ability at a time: the one they wished for.");
            ShowHud = Config.Bind("Abilities", "ShowIndicator", true,
                "Show the ability indicator (ready / charging / active / cooldown) at the bottom of the screen.");

            // Accent colors passed to each ability's AbilityConfig.Bind call below, one per
            // ability.
            var beamCol = new Color(0.3f, 0.75f, 1f, 1f);
            var powerCol = new Color(1f, 0.85f, 0.25f, 1f);
            var eraseCol = new Color(0.75f, 0.2f, 1f, 1f);
            var chocoCol = new Color(1f, 0.45f, 0.75f, 1f);
            // Each ability's shared entries are bound through AbilityConfig and stored in
            // Abilities.Configs keyed by AbilityId.
            Abilities.Configs[AbilityId.Beam] = AbilityConfig.Bind(Config, AbilityId.Beam,
                "Ability Beam", "Coming Out", 1.5f, 8f, "Co-ming", "ouuuuuuuut", beamCol);
            Abilities.Configs[AbilityId.PowerForm] = AbilityConfig.Bind(Config, AbilityId.PowerForm,
                "Ability Power Form", "Morning Piss", 2f, 60f, "Haaaaaaaaaa", "", powerCol);
            Abilities.Configs[AbilityId.EraseOrb] = AbilityConfig.Bind(Config, AbilityId.EraseOrb,
                "Ability Erase Orb", "Ya Be Puff", 1f, 180f, "", "Ya be puff", eraseCol);
            Abilities.Configs[AbilityId.ChocolateBeam] = AbilityConfig.Bind(Config, AbilityId.ChocolateBeam,
                "Ability Chocolate Beam", "Chocolate Beam", 1f, 30f, "Turn in-to", "chocolate", chocoCol);

            BeamDamage = Config.Bind("Ability Beam", "Damage", 300,
                new ConfigDescription("Base damage to enemies.", new AcceptableValueRange<int>(0, 100000)));
            BeamDamagePerStrength = Config.Bind("Ability Beam", "DamagePerStrength", 10,
                new ConfigDescription("Extra damage for each strength upgrade of the player " +
                    "(the power form counts as extra upgrades).", new AcceptableValueRange<int>(0, 1000)));
            BeamRange = Config.Bind("Ability Beam", "Range", 40f,
                new ConfigDescription("Maximum length of beams in meters.", new AcceptableValueRange<float>(2f, 200f)));
            BeamWidth = Config.Bind("Ability Beam", "Width", 0.8f,
                new ConfigDescription("Thickness of the beam in meters.", new AcceptableValueRange<float>(0.1f, 5f)));
            PowerMultiplier = Config.Bind("Ability Power Form", "Multiplier", 50,
                new ConfigDescription("How many times stronger and tougher you become.", new AcceptableValueRange<int>(1, 1000)));
            PowerDuration = Config.Bind("Ability Power Form", "Duration", 20f,
                new ConfigDescription("How long the power form lasts in seconds.", new AcceptableValueRange<float>(1f, 600f)));
            EraseSize = Config.Bind("Ability Erase Orb", "Size", 0.5f,
                new ConfigDescription("Diameter of the orb in meters.", new AcceptableValueRange<float>(0.1f, 3f)));
            EraseHitsPlayers = Config.Bind("Ability Erase Orb", "HitsPlayers", true,
                "The orb also erases teammates it touches (the host's setting is used).");
            ChocolateHitsPlayers = Config.Bind("Ability Chocolate Beam", "HitsPlayers", true,
                "The beam also turns teammates into chocolate (the host's setting is used).");
            ChocolateEnemyAway = Config.Bind("Ability Chocolate Beam", "EnemyAwayTime", 300f,
                new ConfigDescription("Seconds before an enemy turned into chocolate can come back.",
                    new AcceptableValueRange<float>(10f, 3600f)));

            // Sync is initialized only after every Bind call, so all entries exist. The two extra
            // strings name the ability key and indicator entries in Section|Key form.
            ModShared.ConfigSync.Init(Config, Name, Log,
                "Abilities|Key", "Abilities|ShowIndicator");
            // Synced changes and local edits of the three appearance settings all lead to
            // RecolorOrbs, so orbs that already exist update without being rebuilt.
            ModShared.ConfigSync.Changed += RecolorOrbs;
            OrbColor.SettingChanged += (sender, args) => RecolorOrbs();
            StarColor.SettingChanged += (sender, args) => RecolorOrbs();
            StarGlow.SettingChanged += (sender, args) => RecolorOrbs();

            // An exception during orb creation is logged here, and the setup steps that follow
            // still run.
            try
            {
                CreateOrbs();
            }
            catch (System.Exception e)
            {
                Log.LogError($"Failed to create star orbs: {e}");
            }

            // Each patch class is applied on its own by type, using the plugin GUID as the Harmony
            // id.
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(LevelGeneratorPatch));
            harmony.PatchAll(typeof(ShopPatch));
            harmony.PatchAll(typeof(ChatPatch));
            harmony.PatchAll(typeof(EraseOrbEquipPatch));
            harmony.PatchAll(typeof(EraseOrbIconPatch));
            WishMenu.RegisterNetwork();
            Abilities.RegisterNetwork();

            // A hidden object that is kept across scene loads and never saved hosts
            // AbilityController, so the controller outlives level changes.
            var go = new GameObject($"{Name}_Abilities");
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            go.AddComponent<AbilityController>();

            Log.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// Builds a fresh material for each orb from the current colors and glow, then copies its
        /// properties into the existing OrbMaterials entry. Every renderer already sharing that
        /// material changes at once, and the temporary material is destroyed afterwards.
        /// </summary>
        private static void RecolorOrbs()
        {
            if (Template == null) return;
            for (int n = 1; n <= OrbCount; n++)
            {
                var material = OrbMaterials[n - 1];
                // A slot is null if CreateOrbs stopped before reaching that orb.
                if (material == null) continue;
                var fresh = OrbTextures.MakeOrbMaterial(Template, n, OrbColor.Value, StarColor.Value, StarGlow.Value);
                material.CopyPropertiesFromMaterial(fresh);
                Object.Destroy(fresh);
            }
        }

        /// <summary>
        /// True only for non-null items whose asset name starts with ItemPrefix. The comparison is
        /// ordinal, so it is case-sensitive and culture-free. ShopPatch uses this as its filter
        /// predicate.
        /// </summary>
        internal static bool IsOrbItem(Item item)
        {
            return item != null && item.name.StartsWith(ItemPrefix, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// For each number n from 1 to 7 this clones the base prefab under an inactive holder, then
        /// clones and edits its Item asset. It hides the original meshes, rebuilds the collider as
        /// a sphere, adds a sphere visual and a point light, tags the clone with StarOrb and
        /// registers it. A missing base prefab, template or ItemAttributes logs an error and
        /// returns.
        /// </summary>
        private void CreateOrbs()
        {
            var basePrefab = Resources.Load<GameObject>(BasePrefabPath);
            Template = ModShared.MaterialTools.FindTemplate();
            // If either is missing, creation stops before any orb is built.
            if (basePrefab == null || Template == null)
            {
                Log.LogError("Base item or material not found - the game probably changed.");
                return;
            }

            UnitSphere = ModShared.MeshTools.Sphere(0.5f, 28, 18, "Star Orb Sphere");

            // The holder is inactive, so clones parented under it are inactive in the hierarchy
            // and do not run as live scene objects. DontDestroyOnLoad keeps these prefabs across
            // scene changes.
            var holder = new GameObject($"{Name}_Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            for (int n = 1; n <= OrbCount; n++)
            {
                var prefab = Object.Instantiate(basePrefab, holder.transform);
                prefab.name = ItemPrefix + n;
                // Resets the clone so it sits at the holder's origin whatever the base prefab's
                // own transform was.
                prefab.transform.localPosition = Vector3.zero;
                prefab.transform.localRotation = Quaternion.identity;

                var attributes = prefab.GetComponent<ItemAttributes>();
                if (attributes == null || attributes.item == null)
                {
                    Log.LogError("Base item has no ItemAttributes - the game probably changed.");
                    return;
                }

                // Only the first clone's hierarchy is logged, as a reference for the layout
                // MakeRound works on.
                if (n == 1)
                    Log.LogInfo("Base item hierarchy:\n" + DumpHierarchy(prefab.transform));

                // The Item asset is cloned rather than edited, so the base game item keeps its own
                // name, type and shop settings.
                var item = Object.Instantiate(attributes.item);
                item.name = ItemPrefix + n;
                item.itemName = $"{OrbName.Value} {n}";
                item.itemNameLocalized = null;
                // The plural is chosen from n, so orb 1 reads 1 star and orb 2 reads 2 stars.
                item.description = $"A mysterious orb with {n} star{(n == 1 ? "" : "s")}. Bring all seven to the altar in the truck.";
                item.itemType = SemiFunc.itemType.power_crystal;
                // Shop stock and the purchase limit are both set to zero for every orb.
                item.maxAmountInShop = 0;
                item.maxPurchase = true;
                item.maxPurchaseAmount = 0;
                attributes.item = item;

                // Stored only after the item is fully configured.
                OrbItems[n - 1] = item;

                var detector = prefab.GetComponent<PhysGrabObjectImpactDetector>();
                if (detector != null) detector.destroyDisable = true;

                // Center and size come from the original visual meshes' local bounds, read before
                // those meshes are blanked.
                var meshes = ModShared.MeshTools.FindVisualMeshes(prefab.transform);
                Vector3 center = Vector3.zero;
                float diameter = 0.26f;
                if (ModShared.MeshTools.LocalBounds(prefab.transform, meshes, out var bounds))
                {
                    center = bounds.center;
                    // Sorting the three extents and taking the middle one ignores both the longest
                    // and shortest axis. Sizes 0.2, 0.5 and 0.3 give 0.3, which is kept. A middle
                    // of 0.4 is clamped to 0.34, and 0.1 is raised to 0.28. Without bounds, the
                    // default 0.26 is used.
                    var axes = new[] { bounds.size.x, bounds.size.y, bounds.size.z };
                    System.Array.Sort(axes);
                    diameter = Mathf.Clamp(axes[1], 0.28f, 0.34f);
                    if (n == 1)
                        Log.LogInfo($"Base item bounds center {bounds.center:F3}, size {bounds.size:F3}, orb diameter {diameter:F3}");
                }
                // Clearing sharedMesh hides the original look but leaves those objects and their
                // other components in place.
                foreach (var filter in meshes)
                    filter.sharedMesh = null;

                // The collider is rebuilt with the same center and diameter, so the sphere that is
                // seen matches the one that collides.
                MakeRound(prefab, center, diameter, n == 1);

                // Each orb gets its own material instance, which RecolorOrbs later updates in
                // place.
                OrbMaterials[n - 1] = OrbTextures.MakeOrbMaterial(Template, n, OrbColor.Value, StarColor.Value, StarGlow.Value);
                var visual = ModShared.MeshTools.AddPart(prefab.transform, "Orb Visual", UnitSphere, OrbMaterials[n - 1]);
                visual.transform.localPosition = center;
                // UnitSphere is one unit across, so this scale makes the visual exactly diameter
                // meters wide.
                visual.transform.localScale = Vector3.one * diameter;

                // Point light at the orb center, without shadows. Its color is taken from
                // StarColor when the orb is created.
                var lightObj = new GameObject("Orb Light");
                lightObj.transform.SetParent(prefab.transform, false);
                lightObj.transform.localPosition = center;
                var glow = lightObj.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = StarColor.Value;
                glow.range = 1.8f;
                glow.intensity = 0.9f;
                glow.shadows = LightShadows.None;

                // Every spawned copy of the prefab carries the orb's number, 1 to 7, through
                // StarOrb.
                prefab.AddComponent<StarOrb>().number = n;

                // Registered only after all changes, so REPOLib receives the finished prefab.
                REPOLib.Modules.Items.RegisterItem(attributes);
            }

            Log.LogInfo("Seven star orbs registered.");

            // The erase orb and the chocolate bar each have their own try, so one failing does not
            // stop the other. Both are placed under the same inactive holder.
            try { EraseOrb.CreatePrefab(basePrefab, holder.transform); }
            catch (System.Exception e) { Log.LogError($"Failed to create the erase orb: {e}"); }

            try { Chocolate.Create(holder.transform); }
            catch (System.Exception e) { Log.LogError($"Failed to create the chocolate bar: {e}"); }
        }

        /// <summary>Stella orb tvar: zahodí valec PowerCrystal a přidá kouli.</summary>
        internal static void MakeRound(GameObject prefab, Vector3 center, float diameter, bool log)
        {
            // Removes the PowerCrystal component, found by its type name string. The first child
            // object with a PhysGrabObjectCollider becomes a sphere collider sized by diameter,
            // and any later collider objects are destroyed entirely. The root's own
            // PhysGrabObjectCollider is skipped. DestroyImmediate makes each removal take effect
            // at once, before the new components are added.
            var crystal = prefab.GetComponent("PowerCrystal");
            if (crystal != null) Object.DestroyImmediate(crystal);

            GameObject kept = null;
            foreach (var collider in prefab.GetComponentsInChildren<PhysGrabObjectCollider>(true))
            {
                var go = collider.gameObject;
                if (go == prefab) continue;
                // Only the first collider object is reused; later ones are deleted along with
                // everything on them.
                if (kept != null) { Object.DestroyImmediate(go); continue; }

                PhysicsMaterial material = null;
                var box = go.GetComponent<PhysGrabObjectBoxCollider>();
                if (box != null) Object.DestroyImmediate(box);
                // The first collider's physics material is kept for the new sphere, so its
                // friction and bounce carry over.
                foreach (var c in go.GetComponents<Collider>())
                {
                    if (material == null) material = c.sharedMaterial;
                    Object.DestroyImmediate(c);
                }
                var filter = go.GetComponent<MeshFilter>();
                if (filter != null) Object.DestroyImmediate(filter);

                go.name = "Semi Sphere Collider";
                go.transform.localPosition = center;
                go.transform.localRotation = Quaternion.identity;
                // Scaling the object by diameter with a local radius of 0.5 gives a collider
                // radius of diameter / 2, for example 0.15 m for a 0.3 m orb.
                go.transform.localScale = Vector3.one * diameter;
                var sphere = go.AddComponent<SphereCollider>();
                sphere.radius = 0.5f;
                sphere.center = Vector3.zero;
                sphere.sharedMaterial = material;
                go.AddComponent<PhysGrabObjectSphereCollider>();
                kept = go;
            }

            // Called with log true only for the first orb, so this line appears once.
            if (log)
                Log.LogInfo(kept != null ? "Orb collider replaced with a sphere." : "No collider found on the base item - orb keeps its shape.");
        }

        /// <summary>
        /// Lists the root, its children and grandchildren (depth 0 to 2), indented two spaces per
        /// level. Each line gives the local position to three decimals, marks inactive objects with
        /// (off), and names every component type except Transform. Null component entries, such as
        /// missing scripts, are skipped.
        /// </summary>
        private static string DumpHierarchy(Transform root)
        {
            var sb = new System.Text.StringBuilder();
            void Walk(Transform t, int depth)
            {
                var comps = new List<string>();
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c == null || c is Transform) continue;
                    comps.Add(c.GetType().Name);
                }
                sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)")
                  .Append(" pos=").Append(t.localPosition.ToString("F3"))
                  .Append(" [").Append(string.Join(", ", comps)).AppendLine("]");
                if (depth < 2) foreach (Transform child in t) Walk(child, depth + 1);
            }
            Walk(root, 0);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Runs after ShopManager.GetAllItemsFromStatsManager and removes orb items from every
    /// potential item pool, including each list in the secret-item dictionary, so the shop cannot
    /// pick them. Null lists are skipped.
    /// </summary>
    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
    internal static class ShopPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ShopManager __instance)
        {
            __instance.potentialItems?.RemoveAll(Plugin.IsOrbItem);
            __instance.potentialItemConsumables?.RemoveAll(Plugin.IsOrbItem);
            __instance.potentialItemUpgrades?.RemoveAll(Plugin.IsOrbItem);
            __instance.potentialItemHealthPacks?.RemoveAll(Plugin.IsOrbItem);
            if (__instance.potentialSecretItems != null)
                foreach (var list in __instance.potentialSecretItems.Values)
                    list.RemoveAll(Plugin.IsOrbItem);
        }
    }

    /// <summary>
    /// Holds an orb's star number. All lists the orbs that are currently enabled. The Contains
    /// check prevents duplicates, and OnDisable removes the entry, so disabled or destroyed orbs
    /// drop out.
    /// </summary>
    public class StarOrb : MonoBehaviour
    {
        internal static readonly List<StarOrb> All = new();
        public int number;

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Tints the orb's MapCustom marker with the current StarColor, if the object has one.
        /// </summary>
        private void Start()
        {
            var map = GetComponent<MapCustom>();
            if (map != null) map.color = Plugin.StarColor.Value;
        }
    }
}
