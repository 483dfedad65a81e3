/*
 * Builds materials for procedural meshes by copying a template taken from the game's sword item
 * prefab and overwriting its surface parameters. FindTemplate locates that template, and Make
 * clones it and sets color, metal, smoothness, textures, emission and fresnel. Make skips any
 * property the template's shader does not declare.
 */
using UnityEngine;

namespace ModShared
{
    // Cloning and parameterizing the game's own materials so procedural meshes
    // use the game's shader.
    internal static class MaterialTools
    {
        // Template is the game's shared material for sword-family meshes.
        public static Material Make(Material template, string name,
            Color baseColor, float metallic, float smoothness, Texture baseTex = null,
            Color emission = default, Texture emissionTex = null, Color? fresnel = null)
        {
            // The copy starts with all of the template's properties, so shader settings not
            // touched below keep the game's values. DontUnloadUnusedAsset stops Unity's
            // unused-asset cleanup from freeing the clone.
            var m = new Material(template);
            m.name = name;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Emission counts as on when any channel of the emission color is above 0.001. For
            // example, (0, 0.5, 0) is on and black is off.
            bool hasEmission = emission.maxColorComponent > 0.001f;
            Texture white = Texture2D.whiteTexture;
            // Each property is written only if the template's shader declares it, so a shader that
            // lacks some of them still gives a usable material.
            if (m.HasProperty("_BaseTexture"))
                m.SetTexture("_BaseTexture", baseTex != null ? baseTex : white);
            if (m.HasProperty("_BaseColor"))
                m.SetColor("_BaseColor", baseColor);
            foreach (var prop in new[] { "_MetallicTexture", "_SmoothnessTexture" })
                if (m.HasProperty(prop))
                    m.SetTexture(prop, white);
            if (m.HasProperty("_Metallic"))
                m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness"))
                m.SetFloat("_Smoothness", smoothness);
            // The normal map is cleared and tiling and offset are reset, so the mesh's own UVs map
            // the texture once with no bumps from the template.
            if (m.HasProperty("_NormalTexture"))
                m.SetTexture("_NormalTexture", null);
            if (m.HasProperty("_NormalStrength"))
                m.SetFloat("_NormalStrength", 0f);
            foreach (var prop in new[] { "_TilingX", "_TilingY" })
                if (m.HasProperty(prop))
                    m.SetFloat(prop, 1f);
            foreach (var prop in new[] { "_OffsetX", "_OffsetY" })
                if (m.HasProperty(prop))
                    m.SetFloat(prop, 0f);
            // A white texture lets the emission color show unchanged when no emission texture is
            // given, and black turns emission off.
            if (m.HasProperty("_EmissionTexture"))
                m.SetTexture("_EmissionTexture",
                    hasEmission ? (emissionTex != null ? emissionTex : white) : Texture2D.blackTexture);
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", emission);
            // The fresnel color is the argument if one is given, otherwise the emission color when
            // emitting, otherwise a fixed grey-blue. Its emissive part stays black unless
            // emitting.
            var fr = fresnel ?? (hasEmission ? emission : new Color(0.25f, 0.3f, 0.35f));
            if (m.HasProperty("_FresnelColor"))
                m.SetColor("_FresnelColor", fr);
            if (m.HasProperty("_FresnelEmissionColor"))
                m.SetColor("_FresnelEmissionColor", hasEmission ? fr : Color.black);
            return m;
        }

        // The material of the game's sword item, used as the template.
        public static Material FindTemplate()
        {
            var sword = Resources.Load<GameObject>("Items/Item Melee Sword");
            if (sword == null) return null;
            // The renderer under the "Mesh Healthy" child is preferred, and inactive children
            // count. Failing that, the first mesh FindVisualMeshes returns is used, and it always
            // has a MeshRenderer.
            var healthy = sword.transform.Find("Mesh Healthy");
            var mr = healthy != null ? healthy.GetComponentInChildren<MeshRenderer>(true) : null;
            if (mr == null)
                foreach (var mf in MeshTools.FindVisualMeshes(sword.transform))
                {
                    mr = mf.GetComponent<MeshRenderer>();
                    break;
                }
            return mr != null ? mr.sharedMaterial : null;
        }
    }
}
