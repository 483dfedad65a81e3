using System.Collections.Generic;
using ModShared;
using UnityEngine;

namespace WishDragon
{
    /// <summary>
    /// Paints the star orbs: orb n carries n five-pointed stars, once on its front and once on its back,
    /// so its number shows whichever way it lies.
    /// </summary>
    internal static class OrbTextures
    {
        // The sphere's UVs run around its longitude (u) and up its latitude (v), so a texture twice as wide
        // as it is high gives square pixels at the equator.
        private const int Width = 256, Height = 128;
        // In radians of the sphere: the size of a star, and the ring the stars sit on around the centre.
        private const float StarRadius = 0.15f, Ring = 0.36f;
        // The front (+z) and back (-z) of the sphere, as longitudes.
        private static readonly float[] Sides = { Mathf.PI * 0.5f, Mathf.PI * 1.5f };

        internal static Material MakeOrbMaterial(Material template, int stars, Color orb, Color star, float glow)
        {
            var centres = Layout(stars);
            var outline = StarOutline();
            var colours = new Color[Width * Height];
            var mask = new Color[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                float lat = ((y + 0.5f) / Height - 0.5f) * Mathf.PI;
                for (int x = 0; x < Width; x++)
                {
                    float lon = (x + 0.5f) / Width * 2f * Mathf.PI;
                    bool inStar = false;
                    foreach (float side in Sides)
                    {
                        // Longitude narrows toward the poles, so it is scaled back to a distance on the surface.
                        var at = new Vector2((lon - side) * Mathf.Cos(lat), lat);
                        // Only pixels near this side's patch of stars are tested.
                        if (Mathf.Abs(at.x) > Ring + StarRadius || Mathf.Abs(at.y) > Ring + StarRadius) continue;
                        foreach (var c in centres)
                            if (Inside(outline, at - c)) { inStar = true; break; }
                        if (inStar) break;
                    }
                    colours[y * Width + x] = inStar ? star : orb;
                    mask[y * Width + x] = inStar ? Color.white : Color.black;
                }
            }

            var baseTex = Texture($"Star Orb {stars}", colours);
            var glowTex = Texture($"Star Orb {stars} Glow", mask);
            // The base texture already holds both colours, so the base colour stays white; only the stars
            // glow, through the emission mask.
            return MaterialTools.Make(template, $"Star Orb {stars}", Color.white, 0.1f, 0.85f, baseTex, star * glow, glowTex);
        }

        /// <summary>One star in the middle; more go round a ring from the top, the seventh back in the middle.</summary>
        private static List<Vector2> Layout(int stars)
        {
            var centres = new List<Vector2>();
            int ring = stars == 1 ? 0 : stars == 7 ? 6 : stars;
            if (ring < stars) centres.Add(Vector2.zero);
            for (int i = 0; i < ring; i++)
            {
                float angle = (90f - i * 360f / ring) * Mathf.Deg2Rad;
                centres.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Ring);
            }
            return centres;
        }

        /// <summary>The ten corners of a five-pointed star, point up; the inner corners sit at 0.382 of the points.</summary>
        private static Vector2[] StarOutline()
        {
            var corners = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float r = i % 2 == 0 ? StarRadius : StarRadius * 0.382f;
                float angle = (90f + i * 36f) * Mathf.Deg2Rad;
                corners[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
            }
            return corners;
        }

        // Even-odd rule: a point is inside when a ray from it crosses the outline an odd number of times.
        private static bool Inside(Vector2[] outline, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            {
                Vector2 a = outline[i], b = outline[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        private static Texture2D Texture(string name, Color[] pixels)
        {
            var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                name = name,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return texture;
        }
    }
}
