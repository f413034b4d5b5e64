/*
 * Checks two level passes on the shared host: merging still meshes in a listed level's rooms into
 * static batches, and shrinking big compressed textures used by registered levels' room prefabs.
 * Each test starts with host.Fresh() and reads the log from a mark, because both passes report a
 * summary line that must match word for word.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Xunit;

[Collection("host")]
public class LevelTests(Host host)
{
    [Fact]
    public void StillReadablePartsOfAListedLevelsRoomsAreMerged()
    {
        // Builds the same scene for a given level name and returns its seven parts in a fixed
        // order, so the two calls below can be compared index by index. Setting Level on a new
        // LevelGenerator and running one 0.02 s frame starts the merge.
        List<MeshRenderer> Build(string level)
        {
            host.Fresh();
            var room = new GameObject("Room").AddComponent<Module>().transform;
            // Only parts 0 to 2 are plain readable meshes directly in the room. Part 3 gets a
            // Rigidbody, part 4 sits under a PhysGrabObject and part 5 has an unreadable mesh, and
            // all three are expected to stay unmerged.
            var parts = new List<MeshRenderer> { Part(room), Part(room), Part(room), Part(room), Part(Host.Child(room.gameObject, "Part").AddComponent<PhysGrabObject>().transform), Part(room, readable: false) };
            parts[3].gameObject.AddComponent<Rigidbody>();
            var alone = Part(new GameObject("Small Room").AddComponent<Module>().transform);
            parts.Add(alone);
            new GameObject("Level Generator").AddComponent<LevelGenerator>().Level = new Level { name = level };
            Engine.Frame(0.02f);
            // Whatever merged must use its own room as batch root, not one root for the whole
            // level.
            Assert.All(parts.Take(3).Where(p => p.isPartOfStaticBatch), p => Assert.Same(room.gameObject, p.staticBatchRoot));
            return parts;
        }
        var mark = host.Mark;
        var merged = Build(Host.MergeLevel).Select(p => p.isPartOfStaticBatch).ToArray();
        Assert.Equal(new[] { true, true, true, false, false, false, false }, merged);
        Assert.Contains($"Room merge: {Host.MergeLevel}: 3 still parts merged in 1 rooms, 3 left as they were", host.LogSince(mark));
        // A level name other than Host.MergeLevel gets no merging at all.
        Assert.DoesNotContain(Build("Level - Other"), p => p.isPartOfStaticBatch);
    }

    [Fact]
    public void BigPicturesOfRegisteredLevelsAreMadeSmaller()
    {
        host.Fresh();
        var mark = host.Mark;
        var unloads = Resources.unloads;
        // Only big is expected to halve. small is already 1024, readable stays as it is, and
        // other, in the small level, is cut to 1024.
        var (big, small, readable, other) = (Picture(4096, false), Picture(1024, false), Picture(4096, true), Picture(4096, false));
        var (first, second, third) = (Material(big, small), Material(big, readable), Material(other));
        Register("Level - Registered", first, second);
        Register(Host.SmallLevel, third);
        Engine.Run(0.2f);

        var halved = (Texture2D)first.GetTexture(0);
        Assert.Equal((2048, 2048, 12, "Picture 4096"), (halved.width, halved.height, halved.mipmapCount, halved.name));
        Assert.Equal((FilterMode.Trilinear, TextureWrapMode.Clamp), (halved.filterMode, halved.wrapModeU));
        Assert.Same(halved, second.GetTexture(0));
        Assert.Same(small, first.GetTexture(1));
        Assert.Same(readable, second.GetTexture(1));
        Assert.Equal((1024, 1024), (third.GetTexture(0).width, third.GetTexture(0).height));
        var log = host.LogSince(mark);
        // DXT5 takes one byte per pixel and a full mip chain adds about a third. So 4096² is 16
        // MB, about 21 MB with mips, and 2048² comes to about 5 MB. The 1024 result on the next
        // line is about 1 MB.
        Assert.Contains("Level pictures: Level - Registered: 1 pictures made smaller, 21 MB down to 5 MB.", log);
        Assert.Contains($"Level pictures: {Host.SmallLevel}: 1 pictures made smaller, 21 MB down to 1 MB.", log);
        Assert.Equal(unloads + 1, Resources.unloads);
    }

    static Texture2D Picture(int size, bool readable)
    {
        var made = new Texture2D(size, size, TextureFormat.DXT5, true, false) { name = "Picture " + size, filterMode = FilterMode.Trilinear, wrapModeU = TextureWrapMode.Clamp };
        // Apply with makeNoLongerReadable set drops the CPU copy, which is what makes a picture
        // count as not readable here.
        if (!readable) made.Apply(false, true);
        return made;
    }

    static Material Material(params Texture2D[] pictures)
    {
        var made = new Material();
        for (var id = 0; id < pictures.Length; id++) made.SetTexture(id, pictures[id]);
        return made;
    }

    static void Register(string name, params Material[] materials)
    {
        var room = new GameObject("Room Prefab");
        room.SetActive(false);
        Host.Child(room, "Part").AddComponent<MeshRenderer>().sharedMaterials = materials;
        REPOLib.Modules.Levels.RegisterLevel(new Level { name = name, ModulesNormal1 = new List<PrefabRef> { null, new PrefabRef { Prefab = room } } });
    }

    static MeshRenderer Part(Transform room, bool readable = true)
    {
        var part = Host.Child(room.gameObject, "Part");
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { isReadable = readable };
        return part.AddComponent<MeshRenderer>();
    }
}
