/*
 * Fires a straight beam. It measures how far the beam reaches, builds a short-lived glowing visual
 * on every client, and applies hits only on the master client or in single-player. A normal beam
 * hurts enemies along its path with damage that grows with the shooter's strength upgrades and
 * PowerForm. The chocolate variant is narrower and deals no damage: it turns enemies, and
 * optionally other players, into chocolate instead. BeamVisual animates the beam's thickness over
 * a 1.1 s life and then destroys it.
 */
using ModShared;
using UnityEngine;

namespace WishDragon
{
    internal static class BeamFx
    {
        private static Mesh _beamMesh;

        internal static void Fire(int viewId, Vector3 origin, Vector3 dir, Color color, bool chocolate)
        {
            // A near-zero direction cannot be normalised into an aim, so nothing fires.
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }

            dir.Normalize();

            float maxRange = Plugin.BeamRange.Value;
            float length = maxRange;
            // The beam stops at the first vision-blocking surface and ignores triggers. If nothing
            // is hit it runs the full BeamRange.
            if (Physics.Raycast(
                    origin,
                    dir,
                    out RaycastHit hit,
                    maxRange,
                    SemiFunc.LayerMaskGetVisionObstruct(),
                    QueryTriggerInteraction.Ignore
                ))
            {
                length = hit.distance;
            }

            float width = Plugin.BeamWidth.Value * (chocolate ? 0.6f : 1f);

            // Projects the point onto the beam axis and clamps to [0, length], so points behind
            // the origin or past the end measure to the nearest end. The point counts if it lies
            // within half the width plus the slack; with width 2 and extra 1, that means within 2
            // m.
            bool InBeam(Vector3 point, float extra)
            {
                float t = Mathf.Clamp(Vector3.Dot(point - origin, dir), 0f, length);
                return Vector3.Distance(point, origin + dir * t) <= width * 0.5f + extra;
            }

            // Built once and shared by every beam. BeamVisual stretches it by Width and Length.
            if (_beamMesh == null)
            {
                var b = new MeshBuilder(1f);
                b.Solid(MeshBuilder.Circle(Vector2.zero, 0.5f, 0f, 12, 0f), MeshBuilder.Circle(Vector2.zero, 0.5f, 1f, 12, 0f));
                _beamMesh = b.ToMesh("Ability Beam");
            }

            var go = new GameObject("Ability Beam");
            go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir, Vector3.up));

            Material glow = Abilities.Glow(color);

            var beam = go.AddComponent<BeamVisual>();
            beam.Length = length;
            beam.Width = width;
            beam.Body = MeshTools.AddPart(go.transform, "Body", _beamMesh, glow).transform;
            beam.Head = MeshTools.AddPart(go.transform, "Head", Plugin.UnitSphere, glow).transform;
            beam.Tail = MeshTools.AddPart(go.transform, "Tail", Plugin.UnitSphere, glow).transform;
            // The Tail sits at the hit point and the Head stays at the origin.
            beam.Tail.localPosition = new Vector3(0f, 0f, length);
            Abilities.AddLight(beam.Head, color, 9f, 4f);
            Abilities.AddLight(beam.Tail, color, 9f, 4f);

            Sfx.Attach(go, Sfx.Blast, 0.8f, 45f);

            // Visuals run on every client, but only the master client or single-player applies
            // hits, so each hit happens once.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            PlayerAvatar shooter = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            int hits = 0;
            int damage = chocolate ? 0 : Damage(shooter, viewId);

            foreach (Abilities.Target t in Abilities.Enemies())
            {
                // Enemies get 1 m of slack beyond the beam's radius.
                if (!InBeam(t.Position, 1f))
                {
                    continue;
                }

                hits++;
                // An enemy without a health component still counts as hit by a normal beam.
                if (!chocolate && t.Health != null)
                {
                    t.Health.Hurt(damage, dir);
                }
                else if (chocolate)
                {
                    Chocolate.Spawn(t.Position);
                    t.Parent.Despawn();
                    t.Parent.DespawnedTimerSet(Plugin.ChocolateEnemyAway.Value, false);
                }
            }

            // Players are hit only by the chocolate beam, only when the setting is on and the
            // shooter is known, and with 0.5 m of slack. Each player hit is killed.
            if (chocolate && Plugin.ChocolateHitsPlayers.Value && shooter != null)
            {
                foreach (PlayerAvatar p in Abilities.OtherPlayers(shooter))
                {
                    Vector3 c = Abilities.Center(p);
                    if (!InBeam(c, 0.5f))
                    {
                        continue;
                    }

                    hits++;
                    Chocolate.Spawn(c);
                    Abilities.KillPlayer(p);
                }
            }

            Plugin.Log.LogInfo(
                chocolate
                    ? $"Chocolate beam fired: {hits} target(s) turned into chocolate."
                    : $"Beam fired: {damage} damage, {hits} enemy hit(s), length {length:F1} m."
            );
        }

        /// <summary>
        /// Base damage plus a bonus per strength point, where PowerForm adds PowerMultiplier to the
        /// strength count. With base 50, 10 per point, 2 upgrades and a multiplier of 3, damage is
        /// 50 + 10 × 5 = 100. A failed lookup leaves strength at 0.
        /// </summary>
        private static int Damage(PlayerAvatar shooter, int viewId)
        {
            int strength = 0;
            try
            {
                string steamId = shooter != null ? SemiFunc.PlayerGetSteamID(shooter) : null;
                if (steamId != null && StatsManager.instance != null && StatsManager.instance.playerUpgradeStrength.TryGetValue(steamId, out int s))
                {
                    strength = s;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug($"Strength lookup failed: {e.Message}");
            }

            if (PowerForm.IsActive(viewId))
            {
                strength += Plugin.PowerMultiplier.Value;
            }

            return Plugin.BeamDamage.Value + Plugin.BeamDamagePerStrength.Value * strength;
        }
    }

    /// <summary>
    /// Fire sets these fields right after AddComponent, before the first Update runs.
    /// </summary>
    public class BeamVisual : MonoBehaviour
    {
        internal float Length;
        internal float Width;
        internal Transform Body;
        internal Transform Head;
        internal Transform Tail;

        private float _age;
        private const float Life = 1.1f;

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= Life)
            {
                Destroy(gameObject);
                return;
            }

            // pops in fast, holds, then thins out at the end.
            float t = _age / Life;
            // w reaches full width by 1/12 of the life (about 0.09 s) and falls linearly over the
            // last 40%. At 80% of the life it is 0.5.
            float w = Mathf.Clamp01(t * 12f) * Mathf.Clamp01((1f - t) * 2.5f);
            // Adds a ±8% shimmer at 60 rad/s on top of the width curve.
            float thick = Width * w * (1f + 0.08f * Mathf.Sin(_age * 60f));

            // The body takes the thickness on x and y and Length along z. The end spheres are 1.5×
            // and 2.2× as thick.
            Body.localScale = new Vector3(thick, thick, Length);
            Head.localScale = Vector3.one * thick * 1.5f;
            Tail.localScale = Vector3.one * thick * 2.2f;
        }
    }
}
