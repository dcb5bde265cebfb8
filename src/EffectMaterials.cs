/*
 * Builds and caches one effect material per texture name, borrowing a particle material from
 * REPO's item prefabs when one can be found. Template scans four item prefabs, plus a gun's muzzle
 * flash and bullet prefabs, for particle materials that have a supported shader and a texture
 * slot. It ranks them with ScoreMaterial and keeps the best one. Mat copies that template, puts
 * the texture into every slot it has, greys its colour tints and clears tiling, offset and
 * emission. Without a template, Mat falls back to a built-in shader set up for additive blending.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SingingMachine;

/// <summary>
/// Materials for our effects that borrow REPO's own particle shaders, so they light and fog the way its
/// particles do. The template's tint is made neutral and its emission is switched off.
/// </summary>
internal static class EffectMaterials
{
    private static Material template;
    /// <summary>
    /// Set on the first lookup, even when it finds nothing, so a failed search is never repeated
    /// and every later Mat call goes straight to the fallback shader.
    /// </summary>
    private static bool templateTried;
    /// <summary>
    /// Keyed by texture name; Mat returns an entry again until Unity destroys that material.
    /// </summary>
    private static readonly Dictionary<string, Material> mats = new();

    /// <summary>
    /// A candidate must expose at least one of these slots, and Mat writes the texture into each
    /// one it has.
    /// </summary>
    private static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_BaseTexture", "_AlbedoTexture" };

    private static bool HasTex(Material m)
    {
        foreach (var p in TexProps)
        {
            if (m.HasProperty(p))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The best-ranked particle material of REPO's guns, looked up once.</summary>
    private static Material Template
    {
        get
        {
            if (templateTried)
            {
                return template;
            }
            templateTried = true;
            var candidates = new List<Material>();
            foreach (var path in new[] { "Items/Item Gun Laser", "Items/Item Gun Handgun", "Items/Item Gun Shotgun", "Items/Item Melee Stun Baton" })
            {
                var model = Resources.Load<GameObject>(path);
                if (!model)
                {
                    continue;
                }
                // A gun's muzzle flash and bullet prefabs carry particle materials too.
                var owner = model.GetComponent<ItemGun>();
                var roots = new List<GameObject> { model };
                if (owner && owner.muzzleFlashPrefab)
                {
                    roots.Add(owner.muzzleFlashPrefab);
                }
                if (owner && owner.bulletPrefab)
                {
                    roots.Add(owner.bulletPrefab);
                }
                foreach (var root in roots)
                foreach (var pr in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    var m = pr.sharedMaterial;
                    // Materials shared by several renderers or prefabs are added once.
                    if (m && m.shader && m.shader.isSupported && HasTex(m) && !candidates.Contains(m))
                    {
                        candidates.Add(m);
                    }
                }
            }
            if (candidates.Count == 0)
            {
                Plugin.Log.LogWarning("No REPO particle material found, building one.");
                return null;
            }
            // Prefer unlit, additive particle shaders.
            candidates.Sort((a, b) => ScoreMaterial(b).CompareTo(ScoreMaterial(a)));
            template = candidates[0];
            Plugin.Log.LogDebug($"Effects draw with REPO's \"{template.name}\" (shader {template.shader.name}).");
            return template;
        }
    }

    internal static Material Mat(string tex)
    {
        // The truthiness test also catches a cached material Unity has destroyed, which is then
        // built again.
        if (mats.TryGetValue(tex, out var m) && m)
        {
            return m;
        }
        var t = Assets.LoadTexture(tex);
        if (Template)
        {
            m = new Material(Template) { name = "Singing Machine FX " + tex };
            foreach (var p in TexProps)
            {
                if (m.HasProperty(p))
                {
                    m.SetTexture(p, t);
                    m.SetTextureScale(p, Vector2.one);
                    m.SetTextureOffset(p, Vector2.zero);
                }
            }
            // Tints lose their hue and keep their brightness, so the hue is the texture's alone.
            var sh = m.shader;
            // Every colour property except emission colours is handled, whatever the shader names
            // it.
            for (var i = 0; i < sh.GetPropertyCount(); i++)
            {
                if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    continue;
                }
                var name = sh.GetPropertyName(i);
                if (name.Contains("Emission"))
                {
                    continue;
                }
                var c = m.GetColor(name);
                // The brightest channel becomes all three, so (1, 0.5, 0.2, 0.8) turns into (1, 1,
                // 1, 0.8) and alpha is kept.
                var grey = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                m.SetColor(name, new Color(grey, grey, grey, c.a));
            }
            if (m.HasProperty("_TilingX"))
            {
                m.SetFloat("_TilingX", 1);
                m.SetFloat("_TilingY", 1);
            }
            if (m.HasProperty("_OffsetX"))
            {
                m.SetFloat("_OffsetX", 0);
                m.SetFloat("_OffsetY", 0);
            }
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", Color.black);
            }
            if (m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", null);
            }
            // Clearing the emission colour and map alone would leave the emission pass on, so the
            // keyword is turned off as well.
            m.DisableKeyword("_EMISSION");
            return mats[tex] = m;
        }
        // No REPO material: a plain additive particle shader instead.
        var add = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
        m = new Material(add) { name = "Singing Machine FX " + tex };
        m.mainTexture = t;
        if (m.HasProperty("_Mode"))
        {
            // Only shaders exposing _Mode get this block; a blend of SrcAlpha onto One with depth
            // writes off makes the particles add light.
            m.SetFloat("_Mode", 4);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.SetOverrideTag("RenderType", "Transparent");
        }
        // Draws after Unity's default transparent queue of 3000, so the effect sits over ordinary
        // transparent geometry.
        m.renderQueue = 3100;
        return mats[tex] = m;
    }

    /// <summary>Ranks template candidates: unlit and additive shaders score higher, surface shaders lower.</summary>
    internal static int ScoreMaterial(Material m)
    {
        // Scores range from -4 to 6; a shader whose name contains both "Unlit" and "Surface" nets
        // zero before the blend bonus.
        var s = 0;
        if (m.shader.name.Contains("Unlit"))
        {
            s += 4;
        }
        // A destination blend of One means additive blending.
        if (m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1f))
        {
            s += 2;
        }
        if (m.shader.name.Contains("Surface"))
        {
            s -= 4;
        }
        return s;
    }
}
