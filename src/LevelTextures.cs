using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DrataZa;

/// <summary>
/// Halves the size of the pictures the level mods registered with REPOLib use
/// for their rooms, when they are at least the set size across.  In the levels
/// named in the settings, pictures of 1024 pixels or more are also redrawn at
/// the set percentage and compressed again.  The game's own levels are never
/// touched.
///
/// The halved pictures are made on the graphics card from the original's own
/// smaller mip maps.
/// </summary>
internal static class LevelTextures
{
    /// <summary>Levels whose pictures have already been queued.</summary>
    private static readonly HashSet<int> levelsDone = new();

    /// <summary>Already-halved pictures, so a picture used many times is only made once.</summary>
    private static readonly Dictionary<int, Texture2D> smaller = new();

    private static PropertyInfo registered;
    private static HashSet<string> shrinkMaps;
    private static bool on;

    internal static void Apply()
    {
        try
        {
            if (!Plugin.HalveBigPictures.Value) return;
            if (SystemInfo.copyTextureSupport == CopyTextureSupport.None)
            {
                Plugin.Log.LogWarning("Level pictures: this graphics card cannot copy pictures; left as they are.");
                return;
            }
            registered = AccessTools.TypeByName("REPOLib.Modules.Levels")
                ?.GetProperty("RegisteredLevels", BindingFlags.Public | BindingFlags.Static);
            if (registered == null)
            {
                Plugin.Log.LogWarning("Level pictures: REPOLib's level list not found; left as they are.");
                return;
            }
            shrinkMaps = new HashSet<string>(
                Plugin.SmallerPicturesIn.Value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // At 100% or more nothing would get smaller, so no level is redrawn.
            if (Plugin.SmallerPictureScale.Value >= 100) shrinkMaps.Clear();
            on = true;
            Plugin.Log.LogInfo($"Level pictures fix ready: room pictures of {Plugin.BigPictureSize.Value} pixels or more in level mods are halved" +
                               (shrinkMaps.Count > 0 ? $"; in {string.Join(", ", shrinkMaps)} pictures of 1024 or more go to {Plugin.SmallerPictureScale.Value}%." : "."));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Level pictures fix failed: " + e.Message);
        }
    }

    private struct Job
    {
        public Material Material;
        public int Id;
        public Texture2D Big;
        public bool Shrink;
        public string Level;
    }

    /// <summary>The pictures levels still have to have made smaller, done one at a time.</summary>
    private static readonly Queue<Job> work = new();

    /// <summary>What a finished level had: pictures changed, and the memory used before and after, for the log.</summary>
    private static readonly Dictionary<string, long[]> totals = new();

    /// <summary>
    /// Queues the pictures of every registered level not seen before, then
    /// makes queued pictures smaller for up to 40 ms.  Once the queue is empty
    /// the savings are logged and unused assets are unloaded.
    /// </summary>
    internal static void Tick()
    {
        if (!on) return;
        try
        {
            // The list is read on every tick so that levels registered later are still picked up;
            // each Level object is queued only once.
            if (registered.GetValue(null) is System.Collections.IEnumerable list)
                foreach (var o in list)
                    if (o is Level level && level != null && levelsDone.Add(level.GetInstanceID()))
                        Queue(level);
            if (work.Count == 0) return;
            var watch = Stopwatch.StartNew();
            while (work.Count > 0 && watch.ElapsedMilliseconds < 40) Do(work.Dequeue());
            if (work.Count > 0) return;
            foreach (var t in totals)
                Plugin.Log.LogInfo(
                    $"Level pictures: {t.Key}: {t.Value[0]} pictures made smaller, {t.Value[1] >> 20} MB down to {t.Value[2] >> 20} MB.");
            totals.Clear();
            // Runs only once the queue is empty, so that originals no longer used by any material
            // can be freed.
            Resources.UnloadUnusedAssets();
        }
        catch (Exception e)
        {
            // Any failure switches this off for the rest of the session; pictures already swapped
            // stay swapped.
            on = false;
            work.Clear();
            Plugin.Log.LogWarning("Level pictures: " + e.Message + "; stopped.");
        }
    }

    private static void Queue(Level level)
    {
        var found = new[]
        {
            level.StartRooms,
            level.ModulesNormal1, level.ModulesPassage1, level.ModulesDeadEnd1, level.ModulesExtraction1,
            level.ModulesNormal2, level.ModulesPassage2, level.ModulesDeadEnd2, level.ModulesExtraction2,
            level.ModulesNormal3, level.ModulesPassage3, level.ModulesDeadEnd3, level.ModulesExtraction3,
        };
        // A material shared by many rooms is queued once; a picture used by several materials is
        // still queued once per material, and the cache below makes it only once.
        var materials = new HashSet<Material>();
        foreach (var list in found.Where(l => l != null))
            foreach (var module in list)
            {
                var prefab = module?.Prefab;
                if (prefab == null) continue;
                // Includes inactive children, so parts switched off in the prefab are covered too.
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null) materials.Add(material);
            }

        // The cache below is keyed by picture only: a picture first met in an unlisted level is
        // kept merely halved, even when a listed level uses it later.
        var shrink = shrinkMaps.Contains(level.name);
        foreach (var material in materials)
            foreach (var id in material.GetTexturePropertyNameIDs())
                if (material.GetTexture(id) is Texture2D big)
                    work.Enqueue(new Job { Material = material, Id = id, Big = big, Shrink = shrink, Level = level.name });
    }

    private static void Do(Job job)
    {
        if (job.Material == null || job.Big == null) return;
        var old = job.Big.GetInstanceID();
        // A null result is cached as well, so a picture that cannot be made smaller is not tried
        // again.
        if (!smaller.TryGetValue(old, out var small))
        {
            small = Smaller(job.Big);
            if (job.Shrink)
            {
                var size = Plugin.SmallerPictureScale.Value / 100f;
                // Redrawn from the halved picture where there is one, for example 4096 halved to
                // 2048, then 2048 at 50% down to 1024.
                var redrawn = Redrawn(small ?? job.Big, size);
                if (redrawn != null)
                {
                    // The halved picture is no longer needed once the redrawn one replaces it.
                    if (small != null) Object.Destroy(small);
                    small = redrawn;
                }
            }
            smaller[old] = small;
            if (small != null)
            {
                // Kept under its own key too, so a material already given it is not made smaller again.
                smaller[small.GetInstanceID()] = small;
                if (!totals.TryGetValue(job.Level, out var t)) totals[job.Level] = t = new long[3];
                t[0]++;
                t[1] += Bytes(job.Big);
                t[2] += Bytes(small);
            }
        }
        // Every material using the original gets the same cached picture.
        if (small != null && small != job.Big) job.Material.SetTexture(job.Id, small);
    }

    /// <summary>Half the size, copied on the graphics card from the picture's own smaller mip maps.</summary>
    private static Texture2D Smaller(Texture2D big)
    {
        // Either side at or above the set size is enough.
        if (Mathf.Max(big.width, big.height) < Plugin.BigPictureSize.Value) return null;
        // Mip level 1 becomes the new level 0, so a mip chain is needed; multiples of 8 keep the
        // halved size in whole 4-pixel blocks.
        if (big.mipmapCount < 2 || big.width % 8 != 0 || big.height % 8 != 0 || big.isReadable) return null;
        var format = big.graphicsFormat;
        // One mip level fewer: 2048x2048 with 12 levels becomes 1024x1024 with 11.
        var halved = new Texture2D(big.width / 2, big.height / 2, format, big.mipmapCount - 1,
            TextureCreationFlags.DontInitializePixels | TextureCreationFlags.MipChain);
        Copy(big, halved);
        // Made not readable first, so no memory is kept for a CPU copy; the copies below fill only
        // the graphics card's copy.
        halved.Apply(false, true);
        for (var level = 0; level < halved.mipmapCount; level++)
            Graphics.CopyTexture(big, 0, level + 1, halved, 0, level);
        return halved;
    }

    /// <summary>
    /// A cheaper picture: the original, smaller by this fraction, redrawn on the
    /// graphics card, given mip maps and compressed again.
    /// </summary>
    private static Texture2D Redrawn(Texture2D pic, float scale)
    {
        if (scale >= 1f || Mathf.Max(pic.width, pic.height) < 1024 || pic.mipmapCount < 2) return null;
        var format = pic.format;
        if (format != TextureFormat.DXT1 && format != TextureFormat.DXT5 && format != TextureFormat.BC7) return null;
        // Sizes are kept to whole 4-pixel blocks, the block the compression
        // below works in.
        var width = Mathf.Max(4, Mathf.RoundToInt(pic.width * scale / 4f) * 4);
        var height = Mathf.Max(4, Mathf.RoundToInt(pic.height * scale / 4f) * 4);
        var srgb = GraphicsFormatUtility.IsSRGBFormat(pic.graphicsFormat);
        // The temporary texture uses the same colour space as the picture, so the blit does not
        // shift its colours.
        var temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
            srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        var filter = pic.filterMode;
        // The active render texture is restored in finally, so the game's own render target is not
        // left changed.
        var previous = RenderTexture.active;
        try
        {
            // Bilinear for the downscale; the picture's own filter is put back in finally.
            pic.filterMode = FilterMode.Bilinear;
            Graphics.Blit(pic, temp);
            RenderTexture.active = temp;
            // RGB for a DXT1 picture, RGBA otherwise; read back at the new
            // size, given mip maps, then compressed.
            var c = new Texture2D(width, height, format == TextureFormat.DXT1 ? TextureFormat.RGB24 : TextureFormat.RGBA32, true, /*linear*/ !srgb);
            // Reads from temp, which was made the active render texture above.
            c.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            // Mip maps are made before compressing, so every level is compressed.
            c.Apply(true);
            c.Compress(false);
            Copy(pic, c);
            // Needed again because Copy took the filter while the picture was still set to
            // bilinear.
            c.filterMode = filter;
            c.Apply(false, true);
            return c;
        }
        finally
        {
            pic.filterMode = filter;
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
        }
    }

    private static void Copy(Texture2D from, Texture2D to)
    {
        to.name = from.name;
        to.filterMode = from.filterMode;
        to.anisoLevel = from.anisoLevel;
        to.wrapModeU = from.wrapModeU;
        to.wrapModeV = from.wrapModeV;
        to.wrapModeW = from.wrapModeW;
        to.mipMapBias = from.mipMapBias;
    }

    private static long Bytes(Texture2D t)
    {
        long n = 0;
        // Each level halves both sides, never below 1 pixel: at level 10, 1024x512 gives 1x1.
        for (var l = 0; l < t.mipmapCount; l++)
            n += GraphicsFormatUtility.ComputeMipmapSize(Math.Max(1, t.width >> l), Math.Max(1, t.height >> l), t.graphicsFormat);
        return n;
    }
}
