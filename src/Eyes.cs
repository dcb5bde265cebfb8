using System.Collections.Generic;
using UnityEngine;

namespace SingingMachine;

// The flat yellow diamonds painted over eyes: the charmed players' and the machine's.
internal static class Eyes
{
    /// <summary>
    /// Players and enemies share this map, keyed by the object whose eyes are covered. The values
    /// are the overlays Remove destroys.
    /// </summary>
    static readonly Dictionary<Object, GameObject[]> on = new();

    static Mesh quad;

    // Players: their own eyes, which everyone sees.
    internal static void Player(PlayerAvatar p, bool show)
    {
        if (!p) return;
        if (!show) { Remove(p); return; }
        // A second show is a no-op while the overlays exist.
        if (on.ContainsKey(p)) return;
        // Because nothing is stored for the local player, hiding them later does nothing.
        if (p.isLocal) return;          // you mustn't see yourself charmed
        var pe = p.playerAvatarVisuals ? p.playerAvatarVisuals.playerEyes : null;
        // Nothing is stored when the eyes are missing, so a later call can try again.
        if (!(pe && pe.eyeLeft && pe.eyeRight)) return;
        on[p] = new[]
        {
            Make(pe.eyeLeft, Vector3.zero, 0.11f),
            Make(pe.eyeRight, Vector3.zero, 0.11f),
        };
    }

    // Whether an enemy already has its eyes drawn over (so the ghost won't add a halo on top).
    internal static bool HasEnemy(Enemy e) => e && on.ContainsKey(e);

    // The machine: a diamond at each part of its model named as an eye; without any, a glow.
    internal static void Enemy(Enemy e, bool show)
    {
        if (!e) return;
        if (!show) { Remove(e); return; }
        if (on.ContainsKey(e)) return;

        var eyes = new List<GameObject>();
        Transform scope = e.EnemyParent ? e.EnemyParent.transform : e.transform;
        foreach (var t in scope.GetComponentsInChildren<Transform>(true))
        {
            // At most 8 overlays per enemy.
            if (eyes.Count >= 8) break;
            if (!IsEye(t)) continue;
            // A child eye: where its parent is already one, the parent's handled; this is detail.
            if (t.parent && IsEye(t.parent)) continue;
            eyes.Add(Make(t, Vector3.zero, EyeSize(t)));
        }

        if (eyes.Count > 0)
        {
            Plugin.Log.LogInfo($"Singing Machine: {Name(e)}: its {eyes.Count} eye(s) turn yellow.");
            on[e] = eyes.ToArray();
            return;
        }

        // No eyes to find: glow from where its head is, which is enough to steer by.
        Plugin.Log.LogInfo("Singing Machine: " + Name(e) + " has no eyes to find; it glows instead.");
        Transform head = e.CenterTransform ? e.CenterTransform : e.transform;
        var glow = new GameObject("Singing Machine Glow");
        glow.transform.SetParent(head, false);
        var light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.85f, 0.25f);
        light.range = 3f;
        light.intensity = 0.8f;
        light.shadows = LightShadows.None;
        // The halo is sized to the whole enemy, not to the head.
        Halo(glow.transform, Size(e));
        on[e] = new[] { glow };
    }

    // An enemy's size, across its meshes, so its glow covers it.
    static float Size(Enemy e)
    {
        Transform scope = e.EnemyParent ? e.EnemyParent.transform : e.transform;
        bool any = false;
        Bounds box = new Bounds();
        foreach (var r in scope.GetComponentsInChildren<Renderer>())
        {
            // Disabled renderers and particles are left out, so the halo's own sparkles can't
            // inflate the next measurement.
            if (!r.enabled || r is ParticleSystemRenderer) continue;
            if (!any) { box = r.bounds; any = true; }
            else box.Encapsulate(r.bounds);
        }
        if (!any) return 2f;
        // The largest extent ×1.4, kept within 1 to 5. A 2 m tall enemy gets 2.8. With no
        // renderers the size is 2.
        return Mathf.Clamp(Mathf.Max(box.size.x, box.size.y, box.size.z) * 1.4f, 1f, 5f);
    }

    // Sparkles escaping into the air over the machine, so even a glint of it is a giveaway.
    static void Halo(Transform at, float size)
    {
        var sparkle = new GameObject("Singing Machine Halo");
        sparkle.transform.SetParent(at, false);
        var ps = sparkle.AddComponent<ParticleSystem>();
        // A freshly added system may already be playing, and its duration can't be set while it
        // plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.prewarm = true;
        main.duration = 3f;
        main.startLifetime = 3f;
        main.startSpeed = 0f;
        main.startSize = size;
        // At 1 spark per second living 3 s, about 3 are alive. Prewarm makes it start already
        // full.
        main.maxParticles = 4;
        main.startColor = new Color(1f, 0.85f, 0.25f, 0.3f);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Shape;

        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 1f;

        var shape = ps.shape;
        shape.enabled = false;          // sparks at the emitter, wherever it is

        // Swells and fades, like a breath.
        var grow = ps.sizeOverLifetime;
        grow.enabled = true;
        grow.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.5f, 0.8f), new Keyframe(1f, 1f)));

        var fade = ps.colorOverLifetime;
        fade.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(0.6f, 0.66f), new GradientAlphaKey(0f, 1f) });
        fade.color = grad;

        var r = sparkle.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.alignment = ParticleSystemRenderSpace.View;
        r.sharedMaterial = EffectMaterials.Mat("machine_halo");
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.maxParticleSize = 5f;

        ps.Play();
    }

    static string Name(Enemy e)
        => e.EnemyParent ? e.EnemyParent.enemyName : e.name;

    static bool IsEye(Transform t)
    {
        string n = t.name.ToLowerInvariant();
        if (!n.Contains("eye")) return false;
        // This skips the overlays created here, so a rescan never mistakes them for eyes.
        if (n.StartsWith("singing machine")) return false;
        // A target for IT to look at, not its eyes: the camera aims at whoever it holds,
        // so an "eye" pointing up by its chin drew itself yellow while in use.
        foreach (var skip in new[] { "brow", "lid", "lash", "socket", "target", "look", "vision", "eyeline" })
            if (n.Contains(skip)) return false;
        return true;
    }

    // About as wide as its eye.
    static float EyeSize(Transform t)
    {
        var r = t.GetComponentInChildren<Renderer>();
        if (!r) return 0.15f;
        var s = r.bounds.size;
        // The largest extent of the eye's renderer ×1.3, kept within 0.06 to 0.45. Without a
        // renderer the size is 0.15.
        return Mathf.Clamp(Mathf.Max(s.x, s.y, s.z) * 1.3f, 0.06f, 0.45f);
    }

    internal static void ClearEnemies()
    {
        var gone = new List<Object>();
        // Player eyes are left alone; only enemy overlays go.
        foreach (var k in on.Keys) if (!(k is PlayerAvatar)) gone.Add(k);
        foreach (var k in gone) Remove(k);
    }

    static void Remove(Object k)
    {
        if (!on.TryGetValue(k, out var gs)) return;
        // An overlay may already be gone along with its parent.
        foreach (var g in gs) if (g) Object.Destroy(g);
        on.Remove(k);
    }

    // A camera-facing diamond that stays glued to its eye, whatever the model's joints do.
    class Billboard : MonoBehaviour
    {
        internal float size;
        internal Vector3 offset;

        void LateUpdate()
        {
            var cam = Camera.main;
            // Out in front of the socket so whatever is around it can't paint over it.
            if (cam && transform.parent)
            {
                Vector3 point = transform.parent.TransformPoint(offset);
                // The quad is pushed half its size toward the camera. At size 0.11 that is 0.055.
                transform.position = point + (cam.transform.position - point).normalized * size * 0.5f;
            }
            var ls = transform.parent ? transform.parent.lossyScale : Vector3.one;
            // Dividing out the parent's world scale keeps the quad exactly size wide in the world.
            // The sign goes with it, so a mirrored bone's overlay isn't mirrored too. The 0.001
            // floor keeps a zero scale from dividing by zero.
            transform.localScale = new Vector3(size / (Mathf.Sign(ls.x) * Mathf.Max(0.001f, Mathf.Abs(ls.x))),
                                               size / (Mathf.Sign(ls.y) * Mathf.Max(0.001f, Mathf.Abs(ls.y))),
                                               size / (Mathf.Sign(ls.z) * Mathf.Max(0.001f, Mathf.Abs(ls.z))));
            // Using the camera's up keeps the diamond from rolling as the model turns.
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up);
        }
    }

    static GameObject Make(Transform parent, Vector3 offset, float size)
    {
        // The mesh is built once and shared by every overlay.
        if (!quad)
        {
            quad = new Mesh { name = "Singing Machine Eye" };
            quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f), new Vector3( 0.5f, -0.5f),
                new Vector3( 0.5f,  0.5f), new Vector3(-0.5f,  0.5f),
            };
            quad.uv = new[]
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
            };
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            quad.RecalculateNormals();
            quad.RecalculateBounds();
        }
        var g = new GameObject("Singing Machine Eye");
        g.transform.SetParent(parent, false);
        g.transform.localPosition = offset;
        g.AddComponent<MeshFilter>().sharedMesh = quad;
        var mr = g.AddComponent<MeshRenderer>();
        mr.sharedMaterial = EffectMaterials.Mat("machine_eye");
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var b = g.AddComponent<Billboard>();
        b.size = size;
        b.offset = offset;   // where the socket is, so it comes off the wall, and stays there
        var light = g.AddComponent<Light>();        // throws yellow onto the rubble around it
        light.type = LightType.Point;
        light.color = new Color(1f, 0.85f, 0.25f);
        // The light's range scales with the eye. At size 0.11 it reaches 0.66.
        light.range = size * 6f;
        light.intensity = 1.2f;
        light.shadows = LightShadows.None;   // it's a dot of light, never worth a shadow
        return g;
    }
}
