/*
 * Builds a wall-mounted altar beside the truck and shows star orbs sitting in its sockets, and
 * defines a grabbable chocolate bar network prefab. Create finds the wall by raycasts, then Build
 * makes the plate, rings, hidden orbs and light. Afterwards Update runs every 0.2 s on each
 * client. On the host it also absorbs nearby loose orbs into the shared bit mask in State.OrbMask,
 * destroying them. On every client it redraws from that mask and reacts to State.DragonState.
 * Chocolate.Create must run before Spawn, which does nothing until the prefab is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModShared;
using UnityEngine;

namespace WishDragon
{
    /// <summary>
    /// The hexagonal altar plate on a truck wall, with seven sockets for the star orbs.
    /// </summary>
    public class Altar : MonoBehaviour
    {
        /// <summary>
        /// Set by Create; OnDestroy clears it only while it still points at the altar being
        /// destroyed.
        /// </summary>
        internal static Altar Instance;

        const float PlateRadius = 0.44f;   // the plate, grip ring included
        const float SocketRing = 0.27f;    // where the orbs sit in the layout
        /// <summary>
        /// Outer radius of each socket ring; the ring's inner radius is 0.061.
        /// </summary>
        const float SocketRadius = 0.075f;

        /// <summary>
        /// Both arrays are indexed by orb number minus one, matching bit i of the orb mask.
        /// </summary>
        readonly GameObject[] _orbs = new GameObject[Plugin.OrbCount];
        readonly MeshRenderer[] _rings = new MeshRenderer[Plugin.OrbCount];
        Material _ringOff, _ringOn;
        Light _light;
        /// <summary>
        /// -1 means nothing drawn yet, so the first Refresh counts no new orbs and announces
        /// nothing.
        /// </summary>
        int _shownMask = -1;
        float _timer;
        Dragon _dragon;
        /// <summary>
        /// Starts at 0, so a sleeping dragon at startup needs no action in UpdateDragon.
        /// </summary>
        int _dragonShown;   // State.DragonState: 0 sleeping, 1 awake, 100+i granted wish i

        /// <summary>Builds the altar against a wall near the truck's safety spawn point.</summary>
        internal static void Create()
        {
            // Destroy is deferred to the end of the frame, so Instance is cleared at once; the old
            // altar's OnDestroy then sees Instance is not itself and leaves the new one alone.
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = null;
            // Build needs both the template material and the sphere mesh.
            if (Plugin.Template == null || Plugin.UnitSphere == null) return;
            if (TruckSafetySpawnPoint.instance == null)
            {
                Plugin.Log.LogInfo("No truck in this level, altar skipped.");
                return;
            }

            var truck = TruckSafetySpawnPoint.instance.transform.position;
            int mask = SemiFunc.LayerMaskGetVisionObstruct();

            // The configured height above the truck floor.
            float floorY = truck.y;
            // Probes 4 m down from half a metre above the spawn; on a miss the spawn height itself
            // is taken as the floor.
            if (Physics.Raycast(truck + Vector3.up * 0.5f, Vector3.down, out var floorHit, 4f, mask,
                QueryTriggerInteraction.Ignore)) floorY = floorHit.point.y;
            var origin = new Vector3(truck.x, floorY + Plugin.AltarHeight.Value, truck.z);

            // Rays all around the safety spawn, keeping the wide flat walls they hit. The
            // config picks one of those walls.
            var walls = FindWalls(origin, mask);
            Vector3 position, normal;
            if (walls.Count > 0)
            {
                // The modulo wraps the configured index: a value of 5 with three walls found picks
                // walls[2], the third-nearest.
                var wall = walls[Plugin.AltarWall.Value % walls.Count];
                normal = wall.Normal;

                // Along the wall, sideways from the safety spawn, as configured.
                var side = Vector3.Cross(Vector3.up, normal).normalized;
                // Stands 2 cm out from the hit point along the wall normal; a positive side offset
                // moves along up × normal.
                position = wall.Point + normal * 0.02f + side * Plugin.AltarSideOffset.Value;
                Plugin.Log.LogInfo($"Altar: {walls.Count} wall(s) found, using wall " +
                    $"{Plugin.AltarWall.Value % walls.Count} at {position:F2} " +
                    $"({wall.Distance:F2} m from truck spawn).");
            }
            else
            {
                // No flat wall in this hallway: float it in front of the truck instead.
                normal = -TruckSafetySpawnPoint.instance.transform.forward;
                normal.y = 0f;
                // If the truck's forward is nearly vertical, flattening leaves almost nothing, so
                // Vector3.back is used.
                normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.back;
                // origin - normal * 1.5 is 1.5 m along the truck's forward, with the plate facing
                // back toward the spawn.
                position = origin - normal * 1.5f;
                Plugin.Log.LogWarning($"Altar: no flat wall found near {origin:F2}, floating altar used.");
            }

            var go = new GameObject("Star Orb Altar");
            // LookRotation makes local +Z point out of the wall; Build puts the orbs and light at
            // positive local z, in front of the plate.
            go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(normal, Vector3.up));
            Instance = go.AddComponent<Altar>();
            Instance.Build();
        }

        /// <summary>Upright walls around the origin that are flat enough to hang the altar on, nearest first.</summary>
        static List<Wall> FindWalls(Vector3 origin, int mask)
        {
            var walls = new List<Wall>();
            // 36 horizontal rays, one every 10 degrees, each up to 8 m long.
            const int Rays = 36;
            for (int ray = 0; ray < Rays; ray++)
            {
                var dir = Quaternion.Euler(0f, ray * 360f / Rays, 0f) * Vector3.forward;
                if (!Physics.Raycast(origin, dir, out var hit, 8f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (hit.distance < 0.5f) continue;               // too close to make a wall-flush mount
                if (Mathf.Abs(hit.normal.y) > 0.15f) continue;   // a floor or ceiling
                // A dot below 0.9 means the surface is turned more than about 26 degrees from
                // facing the ray.
                if (Vector3.Dot(hit.normal, -dir) < 0.9f) continue;  // not the face this ray hit
                if (!IsUsable(hit.collider)) continue;

                var normal = hit.normal;
                var across = Vector3.Cross(Vector3.up, normal).normalized;

                // The plate's four corners must also meet a wall, so the altar never hangs out over an edge.
                bool flat = true;
                // Samples at ±0.45 m across and ±0.4 m vertically. Each probe starts 0.5 m out and
                // must hit within 6 cm of the wall plane, on a face within about 18 degrees of the
                // first normal.
                foreach (var s in new[] { new Vector2(-0.45f, -0.4f), new Vector2(0.45f, -0.4f),
                                          new Vector2(-0.45f, 0.4f), new Vector2(0.45f, 0.4f) })
                {
                    if (Physics.Raycast(hit.point + normal * 0.5f + across * s.x + Vector3.up * s.y,
                        -normal, out var check, 0.8f, mask, QueryTriggerInteraction.Ignore) &&
                        Mathf.Abs(check.distance - 0.5f) <= 0.06f && Vector3.Dot(check.normal, normal) >= 0.95f &&
                        IsUsable(check.collider)) continue;
                    flat = false;
                    break;
                }
                if (!flat) continue;

                // Keep one entry per stretch of wall: two rays into the same panel are one wall.
                if (walls.Any(w => Vector3.Dot(w.Normal, normal) > 0.95f &&
                    Vector3.Distance(w.Point, hit.point) < 1.2f)) continue;

                walls.Add(new Wall { Point = hit.point, Normal = normal, Distance = hit.distance });
            }
            // Sorted by distance, so a configured wall index of 0 is the nearest wall.
            return walls.OrderBy(w => w.Distance).ToList();
        }

        /// <summary>Level geometry only, not grabbable objects or truck fittings.</summary>
        static bool IsUsable(Collider c)
        {
            if (c == null) return false;
            // GetComponentInParent also checks the collider's own object, so a hit on any part of
            // these fittings is rejected.
            if (c.GetComponentInParent<PhysGrabObject>() != null) return false;
            if (c.GetComponentInParent<TruckScreenText>() != null) return false;
            if (c.GetComponentInParent<TruckDoor>() != null) return false;
            if (c.GetComponentInParent<TruckHealer>() != null) return false;
            return true;
        }

        struct Wall { public Vector3 Point, Normal; public float Distance; }

        /// <summary>Where a socket belongs on the plate, looking at it, clockwise from the top.</summary>
        static Vector2 SocketPosition(int index)
        {
            // Indices 0 to 5 go round the ring with decreasing angle. Index 0 is at (0, 0.27), and
            // index 1 at 30 degrees is about (0.234, 0.135).
            if (index == 6) return Vector2.zero;   // the centre socket
            float angle = (90f - index * 60f) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * SocketRing;
        }

        void Build()
        {
            var star = Plugin.StarColor.Value;

            // Dark plate, star-coloured trim, and socket rings that light up when filled.
            var plate = MaterialTools.Make(Plugin.Template, "Altar Plate",
                new Color(0.07f, 0.07f, 0.09f), 0.8f, 0.55f);
            var trim = MaterialTools.Make(Plugin.Template, "Altar Trim", star, 0f, 0.5f,
                null, star * 0.6f);
            _ringOff = MaterialTools.Make(Plugin.Template, "Altar Ring Off", new Color(0.2f, 0.2f, 0.24f), 0.6f, 0.4f);
            _ringOn = MaterialTools.Make(Plugin.Template, "Altar Ring On", star, 0f, 0.5f, null, star * 2.5f);

            // Six-sided plate, point up.
            var plateMesh = new MeshBuilder(6f);
            plateMesh.Solid(MeshBuilder.Circle(Vector2.zero, PlateRadius, 0f, 6, 30f),
                MeshBuilder.Circle(Vector2.zero, PlateRadius, 0.03f, 6, 30f));
            MeshTools.AddPart(transform, "Plate", plateMesh.ToMesh("Altar Plate"), plate);

            var grip = new MeshBuilder(1f);
            // The grip ring spans radii 0.405 to 0.42, just inside the 0.44 plate.
            grip.Annulus(Vector2.zero, 0.405f, 0.42f, 0.03f, 0.036f, 6);
            MeshTools.AddPart(transform, "Trim", grip.ToMesh("Altar Trim"), trim).transform.localRotation =
                Quaternion.Euler(0f, 0f, 30f);   // point up, like the plate

            for (int i = 0; i < Plugin.OrbCount; i++)
            {
                Vector2 at = SocketPosition(i);

                var ring = new MeshBuilder(1f);
                ring.Annulus(at, 0.061f, SocketRadius, 0.03f, 0.048f, 18);
                _rings[i] = MeshTools.AddPart(transform, $"Socket {i + 1}",
                    ring.ToMesh($"Altar Socket {i + 1}"), _ringOff).GetComponent<MeshRenderer>();

                // The orb shown sitting in its socket.
                var orb = MeshTools.AddPart(transform, $"Orb {i + 1}", Plugin.UnitSphere,
                    Plugin.OrbMaterials[i]);
                // Sits 0.06 in front of the plate, centred in its socket.
                orb.transform.localPosition = new Vector3(at.x, at.y, 0.06f);
                orb.transform.localScale = Vector3.one * 0.118f;
                orb.transform.localRotation = Quaternion.identity;
                orb.SetActive(false);   // shown when inserted
                _orbs[i] = orb;
            }

            // A soft light for the altar, like the orbs carry their own.
            var lightGo = new GameObject("Altar Light");
            lightGo.transform.SetParent(transform, false);
            // Placed 0.35 in front of the plate; its intensity stays 0 until Refresh sets it from
            // the orb count.
            lightGo.transform.localPosition = new Vector3(0f, 0f, 0.35f);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = star;
            _light.range = 3f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;

            // No announcement here, so an altar rebuilt while orbs are already inserted shows them
            // silently.
            Refresh(State.OrbMask, false);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The dragon is tied to this altar and goes with it.
            if (_dragon != null) Destroy(_dragon.gameObject);
        }

        void Update()
        {
            // Throttles the work below to five checks a second.
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.2f;

            int mask = State.OrbMask;
            // Only the host inserts orbs; clients just read the mask the host writes.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                float range = Plugin.InsertDistance.Value;
                foreach (var orb in StarOrb.All.ToArray())   // copy, inserting destroys one
                {
                    // Orb number n maps to bit n-1: orb 3 sets 1 << 2, i.e. 0b100.
                    if (orb == null || orb.number < 1 || orb.number > Plugin.OrbCount) continue;
                    int bit = 1 << (orb.number - 1);
                    // An orb whose number is already in the mask is skipped and stays in the
                    // world.
                    if ((mask & bit) != 0) continue;
                    if (Vector3.Distance(orb.transform.position, transform.position) > range) continue;

                    mask |= bit;
                    // The mask accumulates within the loop, so two orbs reaching the altar in the
                    // same tick are both recorded.
                    State.SetOrbMask(mask);
                    Plugin.Log.LogInfo($"Star orb {orb.number} inserted ({State.Count(mask)}/7).");

                    var pgo = orb.GetComponent<PhysGrabObject>();
                    if (pgo != null) pgo.DestroyPhysGrabObject();
                    else Destroy(orb.gameObject);
                }
            }

            // Announces only once the altar has drawn at least once, i.e. _shownMask is no longer
            // -1.
            if (mask != _shownMask) Refresh(mask, _shownMask >= 0);

            UpdateDragon();
        }

        /// <summary>Shows the dragon when the host wakes it, and the summary when a wish is granted.</summary>
        void UpdateDragon()
        {
            int dragonState = State.DragonState;
            // Updated before acting, so a failing step below is not retried every tick.
            if (dragonState == _dragonShown) return;
            _dragonShown = dragonState;
            var star = Plugin.StarColor.Value;

            try
            {
                if (dragonState == 1)
                {
                    // A fresh awakening replaces any dragon still present.
                    if (_dragon != null) Destroy(_dragon.gameObject);
                    _dragon = Dragon.Create(transform);
                    SemiFunc.UIBigMessage($"THE {Plugin.DragonName.Value.ToUpperInvariant()} HAS AWAKENED",
                        "{!}", 25f, star, Color.white);
                    SemiFunc.UIFocusText("Make one wish: type its number in chat", star, Color.white, 6f);
                }
                else if (dragonState >= 100)
                {
                    if (_dragon != null) _dragon.Leave();
                    var wishes = Wishes.All();
                    // State 103 names wishes[3]; an index outside the list shows "?".
                    int i = dragonState - 100;
                    string name = i >= 0 && i < wishes.Count ? wishes[i].Name : "?";
                    SemiFunc.UIFocusText($"Your wish is granted: {name}", star, Color.white, 5f);
                }
                else if (_dragon != null)
                {
                    if (!_dragon.Leaving) _dragon.Leave();
                    _dragon = null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Dragon update failed: {e}");
            }
        }

        void Refresh(int mask, bool announce)
        {
            // Bits set now but not shown before: shown 0b0011 and mask 0b0111 give 0b0100. Removed
            // orbs give 0, so nothing is announced.
            int newBits = _shownMask < 0 ? 0 : mask & ~_shownMask;
            _shownMask = mask;

            for (int i = 0; i < Plugin.OrbCount; i++)
            {
                bool inserted = (mask & (1 << i)) != 0;
                _orbs[i].SetActive(inserted);
                _rings[i].sharedMaterial = inserted ? _ringOn : _ringOff;
            }
            int count = State.Count(mask);
            // Three orbs give 1.05. With seven bits counted and the full mask matched it is 2.45 +
            // 1.5 = 3.95.
            _light.intensity = count * 0.35f + (mask == Plugin.FullMask ? 1.5f : 0f);

            if (!announce || newBits == 0) return;
            var star = Plugin.StarColor.Value;
            try
            {
                if (mask == Plugin.FullMask)
                    SemiFunc.UIFocusText($"All seven are in the altar! Type \"{Plugin.SummonPhrase.Value}\" in chat",
                        star, Color.white, 8f);
                else
                    SemiFunc.UIFocusText($"{Plugin.OrbName.Value} inserted ({count}/7)",
                        star, Color.white, 3f);
            }
            catch (Exception e)
            {
                // A failed message only logs at debug level; the visuals above are already
                // updated.
                Plugin.Log.LogDebug("UI message failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// A grabbable chocolate bar network prefab, built from the game's small manor vase valuable
    /// with its look replaced, and spawned on request by the host.
    /// </summary>
    internal static class Chocolate
    {
        /// <summary>
        /// Resources path of the valuable cloned as the bar's base.
        /// </summary>
        const string BasePath = "Valuables/02 Small/Valuable Manor Vase Small";
        static PrefabRef _prefabRef;
        /// <summary>
        /// Full bar dimensions in metres; used both to scale the collider object and to size the
        /// mesh.
        /// </summary>
        static readonly Vector3 Size = new Vector3(0.34f, 0.05f, 0.2f);

        internal static void Create(Transform holder)
        {
            // Four corners of a horizontal rectangle of half-size hx by hz, centred at (cx, cz) at
            // height ct.
            Vector3[] Rect(float hx, float hz, float cx, float cz, float ct) => new[]
            {
                new Vector3(cx - hx, ct, cz - hz), new Vector3(cx + hx, ct, cz - hz),
                new Vector3(cx + hx, ct, cz + hz), new Vector3(cx - hx, ct, cz + hz),
            };

            var baseObj = Resources.Load<GameObject>(BasePath);
            if (baseObj == null || Plugin.Template == null)
            {
                Plugin.Log.LogWarning($"Base valuable '{BasePath}' not found - chocolate beam will not leave chocolate.");
                return;
            }

            var bar = UnityEngine.Object.Instantiate(baseObj, holder);
            bar.name = "Valuable Chocolate Bar";
            bar.transform.localPosition = Vector3.zero;
            bar.transform.localRotation = Quaternion.identity;

            // Drop the vase's meshes; one collider is kept and resized to the bar.
            foreach (var filter in MeshTools.FindVisualMeshes(bar.transform))
                filter.sharedMesh = null;
            GameObject keptPhysCollider = null;
            // Includes inactive children. The first non-root collider object is rebuilt as a box,
            // and any later ones are destroyed.
            foreach (var collider in bar.GetComponentsInChildren<PhysGrabObjectCollider>(true))
            {
                var go = collider.gameObject;
                if (go == bar) continue;   // keep the root's own collider
                // DestroyImmediate is used because the bar is registered as a prefab later in this
                // same call.
                if (keptPhysCollider != null) { UnityEngine.Object.DestroyImmediate(go); continue; }

                // Any other PhysGrabObject…Collider helpers on the object are removed; the
                // iterated one stays alongside the new box helper.
                PhysicsMaterial material = null;
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                    if (mb != null && mb != collider && mb.GetType().Name.StartsWith("PhysGrabObject") &&
                        mb.GetType().Name.EndsWith("Collider")) UnityEngine.Object.DestroyImmediate(mb);
                foreach (var c in go.GetComponents<Collider>())
                {
                    // The first collider's physics material is carried over to the box.
                    if (material == null) material = c.sharedMaterial;
                    UnityEngine.Object.DestroyImmediate(c);
                }
                var mesh = go.GetComponent<MeshFilter>();
                if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);

                go.name = "Semi Box Collider";
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                // A unit box on an object scaled to Size gives a collider exactly the bar's
                // dimensions.
                go.transform.localScale = Size;
                var box = go.AddComponent<BoxCollider>();
                box.size = Vector3.one;
                box.center = Vector3.zero;
                box.sharedMaterial = material;
                go.AddComponent<PhysGrabObjectBoxCollider>();
                keptPhysCollider = go;
            }

            // The base slab of the bar.
            var builder = new MeshBuilder(8f);
            // Half extents are 0.17, 0.1 and 0.025.
            float hx = Size.x * 0.5f, hz = Size.z * 0.5f, hy = Size.y * 0.5f;
            var foot = Rect(hx, hz, 0f, 0f, -hy);
            // The slab runs from -0.025 up to 0.005, i.e. hy * 0.2.
            var waistLow = Rect(hx, hz, 0f, 0f, hy * 0.2f);
            builder.Loft(foot, waistLow);
            builder.Cap(foot, Vector3.down);
            builder.Cap(waistLow, Vector3.up);

            // Six raised chunks on top, narrowing upward.
            float w3 = Size.x / 3f, w2 = Size.z / 2f;
            // Each cell is about 0.113 by 0.1. For example, chunk (0,0) is centred at about
            // (-0.113, -0.05), with its base half-width of 44% of the cell shrinking to 34% at the
            // top, which reaches hy.
            for (int ix = 0; ix < 3; ix++)
                for (int iz = 0; iz < 2; iz++)
                {
                    float cx = -hx + w3 * (ix + 0.5f), cz = -hz + w2 * (iz + 0.5f);
                    var low = Rect(w3 * 0.44f, w2 * 0.44f, cx, cz, hy * 0.2f);
                    var cut = Rect(w3 * 0.34f, w2 * 0.34f, cx, cz, hy);
                    builder.Loft(low, cut);
                    builder.Cap(cut, Vector3.up);
                }

            var chocolate = MaterialTools.Make(Plugin.Template, "Chocolate", new Color(0.26f, 0.13f, 0.06f),
                0f, 0.5f, null, Color.black, null, new Color(0.45f, 0.25f, 0.12f));
            MeshTools.AddPart(bar.transform, "Chocolate Visual", builder.ToMesh("Chocolate Bar"), chocolate);

            // Spawn checks this reference, so a failed Create leaves spawning a no-op.
            _prefabRef = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(bar);
            Plugin.Log.LogInfo(keptPhysCollider != null
                ? "Chocolate bar registered."
                : "Chocolate bar registered (base valuable had no collider helper).");
        }

        internal static void Spawn(Vector3 position)
        {
            if (_prefabRef == null) return;
            try
            {
                // Appears 0.2 m above the requested point with a random yaw; failures are logged
                // rather than thrown.
                REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(_prefabRef,
                    position + Vector3.up * 0.2f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Chocolate spawn failed: {e}");
            }
        }
    }
}
