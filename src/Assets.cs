/*
 * Loads meshes, textures and sounds embedded in the assembly and builds Unity objects from them: a
 * custom binary mesh layout, PNG images, and mono audio that is either 16-bit PCM or 4-bit ADPCM.
 * Loaded meshes and clips are cached by name. The audio helpers spawn short-lived or looping 3D
 * sources that route into the game's sound-effects mixer group. MakeMaterial copies a base
 * material and resets its texture, colour and gloss slots to a plain diffuse look.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SingingMachine
{
    internal static class Assets
    {
        /// <summary>
        /// Every clip is created as mono at this rate, whether it was decoded from ADPCM or read as
        /// PCM.
        /// </summary>
        const int SoundRate = 24000;
        /// <summary>
        /// The caches test the entry with Unity's bool conversion, so an entry whose object has
        /// been destroyed is loaded again and replaced.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();

        internal static byte[] Bytes(string name)
        {
            // Resource names are the file name prefixed with "SingingMachine.".
            using (Stream s = typeof(Assets).Assembly.GetManifestResourceStream("SingingMachine." + name))
            {
                if (s == null) throw new FileNotFoundException("Embedded asset missing: " + name);
                // Read may return fewer bytes than asked, so the loop keeps reading until the
                // array is full.
                byte[] b = new byte[s.Length];
                int i = 0;
                while (i < b.Length) i += s.Read(b, i, b.Length - i);
                return b;
            }
        }

        internal static Mesh LoadMesh(string name)
        {
            if (meshes.TryGetValue(name, out Mesh cached) && cached) return cached;

            // Layout: vertex count and index count as int32, then all positions (12 bytes each),
            // all normals (12), all UVs (8) and the int32 indices. For 3 vertices and 3 indices
            // that is 8+36+36+24+12 = 116 bytes.
            byte[] b = Bytes(name + ".mesh");
            int vc = BitConverter.ToInt32(b, 0), ic = BitConverter.ToInt32(b, 4);
            int o = 8;
            var v = new Vector3[vc]; var n = new Vector3[vc]; var uv = new Vector2[vc]; var t = new int[ic];
            Vector3 F3(int at) => new Vector3(F(b, at), F(b, at + 4), F(b, at + 8));
            for (int i = 0; i < vc; i++) { v[i] = F3(o); o += 12; }
            for (int i = 0; i < vc; i++) { n[i] = F3(o); o += 12; }
            for (int i = 0; i < vc; i++) { uv[i] = new Vector2(F(b, o), F(b, o + 4)); o += 8; }
            for (int i = 0; i < ic; i++) { t[i] = BitConverter.ToInt32(b, o); o += 4; }

            Mesh m = new Mesh { name = name };
            // 16-bit indices cannot address vertex 65536 or higher. The format is set before the
            // triangles are assigned.
            if (vc > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = v; m.normals = n; m.uv = uv; m.triangles = t;
            // Normals come from the file, so only the bounds are recomputed.
            m.RecalculateBounds();
            return meshes[name] = m;
        }

        private static float F(byte[] b, int off) => BitConverter.ToSingle(b, off);

        internal static Texture2D LoadTexture(string name)
        {
            // The 2x2 size is replaced by LoadImage. Textures are not cached, so each call makes a
            // new texture.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            tex.LoadImage(Bytes(name + ".png"));
            return tex;
        }

        internal static Texture2D LoadPalette(string name)
        {
            // Palette textures are sampled at exact UVs; filtering blends rows and breaks the read.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
            tex.LoadImage(Bytes(name + ".png"));
            return tex;
        }

        internal static AudioClip LoadSound(string name)
        {
            if (sounds.TryGetValue(name, out AudioClip cached) && cached) return cached;

            float[] samples;
            // An ADPCM resource takes precedence over a PCM one of the same name.
            if (Has(name + ".adpcm"))
            {
                samples = Adpcm(Bytes(name + ".adpcm"));
            }
            else
            {
                byte[] b = Bytes(name + ".pcm");
                samples = new float[b.Length / 2];
                // Dividing by 32768 maps the int16 range onto -1 to just under 1. An odd trailing
                // byte is dropped.
                for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(b, i * 2) / 32768f;
            }

            var clip = AudioClip.Create(name, samples.Length, 1, SoundRate, false);
            clip.SetData(samples, 0);
            return sounds[name] = clip;
        }

        private static bool Has(string name) => typeof(Assets).Assembly.GetManifestResourceInfo("SingingMachine." + name) != null;

        static readonly int[] AdpcmSteps = {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253,
            279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166,
            1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026,
            4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        /// <summary>
        /// Indexed by the code's lower three bits: codes 0–3 step the table index down by one, and
        /// codes 4–7 step it up by 2, 4, 6 or 8.
        /// </summary>
        static readonly int[] AdpcmIndex = { -1, -1, -1, -1, 2, 4, 6, 8 };

        /// <summary>
        /// Input is an int32 sample count followed by packed 4-bit codes, two per byte with the low
        /// nibble first. Example: with sample 0 and index 0, code 10 gives step 7, diff 0+3 = 3,
        /// sign bit set, so the sample becomes -3 and the index stays clamped at 0.
        /// </summary>
        private static float[] Adpcm(byte[] b)
        {
            int count = BitConverter.ToInt32(b, 0);
            var output = new float[count];
            int sample = 0, index = 0;
            for (int i = 0; i < count; i++)
            {
                int code = b[4 + (i >> 1)] >> ((i & 1) * 4) & 15;
                int step = AdpcmSteps[index];
                int diff = step >> 3;
                if ((code & 4) != 0) diff += step;
                if ((code & 2) != 0) diff += step >> 1;
                if ((code & 1) != 0) diff += step >> 2;
                sample = Mathf.Clamp((code & 8) != 0 ? sample - diff : sample + diff, -32768, 32767);
                // The clamp keeps the index inside the 89-entry step table.
                index = Mathf.Clamp(index + AdpcmIndex[code & 7], 0, 88);
                output[i] = sample / 32768f;
            }
            return output;
        }

        private static AudioSource Source(string label, AudioClip clip, Transform parent, float volume, float maxDistance)
        {
            // The clip name in the object name falls back to "?" when there is no clip.
            var go = new GameObject("SingingMachine " + label + " " + (clip ? clip.name : "?"));
            // Passing false places the source at the parent's origin, so it moves with the parent.
            go.transform.SetParent(parent, false);
            AudioSource a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.volume = volume;
            // Fully 3D sound with linear fade from 1.5 units out to maxDistance and no pitch shift
            // from motion.
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 1.5f;
            a.maxDistance = maxDistance;
            a.dopplerLevel = 0f;
            a.outputAudioMixerGroup = Mixer;
            return a;
        }

        internal static void Play(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
        {
            // A missing or destroyed clip creates nothing.
            if (!clip) return;
            AudioSource a = Source("Sound", clip, follow, volume, maxDistance);
            a.Play();
            // The object outlives the clip by 0.2 s and is then destroyed.
            UnityEngine.Object.Destroy(a.gameObject, clip.length + 0.2f);
        }

        internal static AudioSource Loop(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
        {
            // The source is returned even without a clip. The caller owns it and must destroy it.
            AudioSource a = Source("Loop", clip, follow, volume, maxDistance);
            a.loop = true;
            // A random start point keeps several loops started together from playing in step.
            if (clip) { a.time = UnityEngine.Random.Range(0f, clip.length); a.Play(); }
            return a;
        }

        static UnityEngine.Audio.AudioMixerGroup mixer;
        private static UnityEngine.Audio.AudioMixerGroup Mixer
        {
            get
            {
                // While the audio manager or its master group is absent, this returns whatever is
                // already cached, which is null before the first successful lookup. Sources made
                // then get no mixer group.
                if (mixer || !AudioManager.instance || !AudioManager.instance.SoundMasterGroup) return mixer;
                var found = AudioManager.instance.SoundMasterGroup.audioMixer.FindMatchingGroups("Sound Effects");
                // Falls back to the master group when no "Sound Effects" group exists. Either
                // result is cached.
                mixer = found.Length > 0 ? found[0] : AudioManager.instance.SoundMasterGroup;
                return mixer;
            }
        }

        /// <summary>Builds a material that reads REPO's combined textures the way the game expects,
        /// filling both the game's and URP's parameter names.</summary>
        internal static Material MakeMaterial(Material baseMat, string name, Texture2D albedo, float smoothness = 0.15f)
        {
            // A copy is made so the base material's other users are unaffected. Without a base
            // material, the Standard shader is used.
            Material m = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
            m.name = name;

            // Plain diffuse: no metallic, gloss or normal maps and no emission.
            foreach (string p in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" }) if (m.HasProperty(p)) m.SetTexture(p, albedo);
            foreach (string p in new[] { "_NormalTexture", "_BumpMap" }) if (m.HasProperty(p)) m.SetTexture(p, null);
            foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" }) if (m.HasProperty(p)) m.SetColor(p, Color.white);
            foreach (string p in new[] { "_MetallicTexture", "_SmoothnessTexture", "_MetallicGlossMap", "_SpecGlossMap" }) if (m.HasProperty(p)) m.SetTexture(p, null);
            m.DisableKeyword("_METALLICGLOSSMAP");
            m.DisableKeyword("_SPECGLOSSMAP");
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            foreach (string p in new[] { "_Smoothness", "_Glossiness" }) if (m.HasProperty(p)) m.SetFloat(p, smoothness);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissionTexture")) m.SetTexture("_EmissionTexture", null);
            // Only the X property is checked, and the Y property is then set alongside it.
            if (m.HasProperty("_TilingX")) { m.SetFloat("_TilingX", 1f); m.SetFloat("_TilingY", 1f); }
            if (m.HasProperty("_OffsetX")) { m.SetFloat("_OffsetX", 0f); m.SetFloat("_OffsetY", 0f); }
            return m;
        }
    }
}
