/*
 * Loads the mod's model pack and serves textures and icon sprites from an Assets folder beside the
 * plugin, caching each by name. Load reads the pack and then tries to append a derived neck clip
 * to S1, logging instead of throwing if that step fails. Textures are looked up in Assets first
 * and then in Assets/VFX. Authored mip files can replace generated levels. Icons fall back to a
 * placeholder texture and are center-cropped into square sprites.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShikamaruMod;

public static class Media
{
    /// <summary>
    /// A null value records a texture that was not found, so later calls skip the disk check.
    /// </summary>
    static readonly Dictionary<string, Texture2D> textures = new();
    static readonly Dictionary<string, Sprite> icons = new();

    public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets");

    public static T Read<T>(string path)
    {
        using FileStream fs = File.OpenRead(path);
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(fs);
    }

    /// <summary>
    /// This stays null until Load runs, so HasModel returns false before then, while Model throws.
    /// </summary>
    static Dictionary<string, ModelData> models;
    public const string NeckClip = "neck_s2";

    public static void Load()
    {
        Stopwatch sw = Stopwatch.StartNew();
        models = ShikamaruPack.Load(Path.Combine(Assets, "ShikamaruModels.bin"));
        // A failure here is only logged, so the models already loaded stay usable.
        try { AddNeckClip(); }
        catch (Exception e) { Plugin.Log.LogError("SHIKAMARU_MEDIA neck clip " + e); }
        Plugin.Log.LogInfo("SHIKAMARU_MEDIA models=" + string.Join(",", models.Keys.ToArray()) + " ms=" + sw.ElapsedMilliseconds);
    }

    // Adds a clip to S1 built from S2's spl1_cut: each matched bone takes
    // 87% of S2's offset from its rest position, applied to S1's rest position.
    static void AddNeckClip()
    {
        if (!HasModel("S1") || !HasModel("S2")) return;
        ModelData s2 = models["S2"], s1 = models["S1"];
        ClipData act = s2.clips.FirstOrDefault(c => c.name == "spl1_cut"), rel = s1.clips.FirstOrDefault(c => c.name == "spl1_cut");
        string Key(string n)
        {
            // Any bone name ending in sik00t0 becomes the key root, so the root bones of the two
            // rigs pair up even though their names differ.
            if (!n.EndsWith("sik00t0")) return n;
            return "root";
        }
        if (act == null || rel == null) return;
        Dictionary<string, int> aIdx = new();
        // If two S2 bones share a key, the later one overwrites the earlier.
        for (int i = 0; i < s2.bones.Length; i++) aIdx[Key(s2.bones[i].name)] = i;
        int n1 = s1.bones.Length;
        int[] map = new int[n1];
        // map[b] holds the S2 bone index for S1 bone b, or -1 when no S2 bone has the same key.
        for (int b = 0; b < n1; b++) map[b] = aIdx.TryGetValue(Key(s1.bones[b].name), out int ai) ? ai : -1;
        ClipData clip = new()
        {
            name = NeckClip, duration = act.duration, loop = false,
            frames = new FrameData[act.frames.Length],
        };
        // The fallback pose is frame 36 of S1's own spl1_cut, or its last frame if the clip is
        // shorter. For example, a 20-frame clip gives frame 19.
        FrameData relFrame = rel.frames[Math.Min(36, rel.frames.Length - 1)];
        for (int fi = 0; fi < act.frames.Length; fi++)
        {
            PoseData[] outP = new PoseData[n1];
            for (int b = 0; b < n1; b++)
            {
                int ai = map[b];
                // Unmatched bones hold that one fixed pose in every frame.
                if (ai < 0) { outP[b] = relFrame.bones[b]; continue; }
                PoseData a = act.frames[fi].bones[ai];
                float[] reA = s2.bones[ai].rest.p, reR = s1.bones[b].rest.p;
                const float k = 0.87f;
                // Example on x: with S2 rest 1.0, S2 frame 1.5 and S1 rest 2.0, the result is 2.0
                // + 0.5 × 0.87 = 2.435. Rotation and scale are taken straight from S2.
                outP[b] = new PoseData
                {
                    p = new[] { reR[0] + (a.p[0] - reA[0]) * k, reR[1] + (a.p[1] - reA[1]) * k, reR[2] + (a.p[2] - reA[2]) * k },
                    q = a.q, s = a.s,
                };
            }
            clip.frames[fi] = new FrameData { bones = outP };
        }
        // The clip is appended at the end, so existing clip indices do not change.
        s1.clips = s1.clips.Concat(new[] { clip }).ToArray();
    }

    public static bool HasModel(string role) => models != null && models.ContainsKey(role);

    public static ModelData Model(string role)
    {
        if (!models.TryGetValue(role, out ModelData md)) throw new InvalidDataException("Shikamaru model missing: " + role);
        return md;
    }

    public static Texture2D Texture(string file)
    {
        // Null or empty names return null and are not cached.
        if (string.IsNullOrEmpty(file)) return null;
        if (textures.TryGetValue(file, out Texture2D t)) return t;
        string path = Path.Combine(Assets, file);
        if (!File.Exists(path)) path = Path.Combine(Assets, "VFX", file);
        if (!File.Exists(path)) return textures[file] = null;
        // LoadImage replaces the 2×2 size with the image's own dimensions.
        t = new Texture2D(2, 2);
        ImageConversion.LoadImage(t, File.ReadAllBytes(path));
        t.wrapMode = TextureWrapMode.Repeat;
        LoadAuthoredMips(t, path);
        // Storm_ textures whose names do not contain eye get trilinear filtering and anisotropic
        // level 8.
        if (file.StartsWith("Storm_") && !file.Contains("eye"))
        {
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
        }
        return textures[file] = t;
    }

    // Replaces generated mip levels with authored <name>.mipN.png files when present.
    static void LoadAuthoredMips(Texture2D t, string path)
    {
        if (t.mipmapCount < 2) return;
        // This drops the last four characters, so Assets/a.png gives the mip path
        // Assets/a.mip1.png.
        string stem = path.Substring(0, path.Length - 4);
        int loaded = 0;
        for (int lvl = 1; lvl < t.mipmapCount; lvl++)
        {
            string mp = stem + ".mip" + lvl + ".png";
            // The search stops at the first missing level, so files for later levels are ignored.
            if (!File.Exists(mp)) break;
            Texture2D m = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(m, File.ReadAllBytes(mp));
            // Example: a 256×64 texture at level 3 expects 32×8. Each side is clamped to at least
            // 1.
            int w = Math.Max(1, t.width >> lvl), h = Math.Max(1, t.height >> lvl);
            if (m.width == w && m.height == h) { t.SetPixels32(m.GetPixels32(), lvl); loaded++; }
            else Plugin.Log?.LogWarning("SHIKAMARU_MIPS size mismatch " + mp);
            Object.Destroy(m);
        }
        // Apply(false) uploads the texture without regenerating mips, so the authored levels are
        // kept.
        if (loaded > 0) { t.Apply(false); Plugin.Log?.LogInfo("SHIKAMARU_MIPS " + Path.GetFileName(path) + " levels=" + loaded + " of " + (t.mipmapCount - 1) + " fmt=" + t.format); }
    }

    public static Sprite Icon(string role)
    {
        if (icons.TryGetValue(role, out Sprite s)) return s;
        string path = Path.Combine(Assets, "Icons", role + ".png");
        Texture2D tex;
        if (File.Exists(path)) { tex = new Texture2D(2, 2); ImageConversion.LoadImage(tex, File.ReadAllBytes(path)); }
        else tex = PlaceholderIcons.Make(role);
        tex.wrapMode = TextureWrapMode.Clamp;
        int side = Math.Min(tex.width, tex.height);
        // Example: a 128×96 texture gives side 96 and a rect starting at (16, 0).
        Rect r = new((tex.width - side) / 2, (tex.height - side) / 2, side, side); // center-crop to square
        return icons[role] = Sprite.Create(tex, r, Vector2.one * 0.5f);
    }
}
