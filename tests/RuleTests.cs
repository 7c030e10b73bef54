/*
 * Checks the rules for material names and glTF export directly in process, without the host or
 * service. One test shows that a name is only tied to the catalogue when it carries a known id.
 * The other builds a millimetre model with textured, transparent, hidden, library and block
 * objects plus named views, exports it to GLB, and reads the binary back by the GLB layout to
 * check geometry, materials, the embedded image, the start position and stops. It also exports a
 * selection, and a model of lines only, which must throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SkiaSharp;
using Xunit;

namespace Pritanex.RhinoPlugin.Tests;

public sealed class RuleTests
{
    [Fact]
    public void LibraryNameIsRecognisedOnlyWithACatalogueId()
    {
        var known = new HashSet<string> { "oak-natural" };
        Assert.Equal("oak-natural", LibraryName.IdOf(LibraryName.Make("Natural oak", "oak-natural"), known));
        Assert.Null(LibraryName.IdOf(LibraryName.Make("Old oak", "oak-old"), known));
        // A bare id without the name wrapper is not recognised, even when the id is in the known
        // set.
        Assert.Null(LibraryName.IdOf("oak-natural", known));
    }

    [Fact]
    public void ExportWritesAValidGlbByTheRules()
    {
        string dir = Directory.CreateTempSubdirectory("vrt-export").FullName, big = Path.Combine(dir, "big.png");
        // Redirects the config folder for the whole process, which is only workable because test
        // parallelism is turned off in Stands.cs.
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        // The cached catalogue knows oak-natural, so the Oak material below counts as a library
        // material.
        File.WriteAllText(Store.Cache("catalog.json"), "{\"materials\":{\"items\":[{\"id\":\"oak-natural\"}]}}");
        // A 3000 by 1500 texture is wider than the 2048 limit passed to Export, so the embedded
        // copy must be scaled down.
        using (var bitmap = new SKBitmap(3000, 1500)) File.WriteAllBytes(big, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        string path = Service.Model(dir, "rules", f =>
        {
            Action<string, string, double, Mesh> add = (name, texture, transparency, mesh) =>
            {
                var m = new Material { Name = name, Transparency = transparency };
                if (texture != null) m.SetBitmapTexture(Path.Combine(dir, texture));
                f.Objects.AddMesh(mesh, new ObjectAttributes { Name = name, MaterialIndex = f.AllMaterials.AddMaterial(m), MaterialSource = ObjectMaterialSource.MaterialFromObject });
            };
            add("Tiles", "big.png", 0, Service.Quad(0, 0, 10000));
            // gone.jpg is never written, so it must turn up in MissingTextures.
            add("Lost", "gone.jpg", 0, Service.Quad(0, 0, 1000));
            add("Glass", null, 0.5, Service.Quad(0, 0, 1000));
            add(LibraryName.Make("Oak", "oak-natural"), "big.png", 0, Service.Quad(0, 0, 1000));
            // The hidden mesh must be left out of the export.
            f.Objects.AddMesh(Service.Quad(50000, 0, 1000), new ObjectAttributes { Visible = false });
            // A 500 mm block placed by a translation of (6000, 1000, 0), which must show up in its
            // exported positions.
            f.Objects.AddInstanceObject(f.AllInstanceDefinitions.Add("chair", "", Point3d.Origin, Service.Quad(0, 0, 500), new ObjectAttributes()), Transform.Translation(6000, 1000, 0));
            // Perspective becomes a document view and the other two become named views; the view
            // coordinates are in millimetres.
            foreach (var (name, x) in new[] { ("Perspective", 5000.0), ("Inside", 1000.0), ("Outside", 90000.0) })
            {
                var view = new ViewInfo { Name = name };
                view.Viewport.ChangeToPerspectiveProjection(50, true, 35);
                view.Viewport.SetCameraLocation(new Point3d(x, 5000, 1600));
                view.Viewport.SetCameraDirection(new Vector3d(0, 1, 0));
                (name == "Perspective" ? f.Views : f.NamedViews).Add(view);
            }
        });
        var doc = new RhinoDoc(Rhino.FileIO.File3dm.Read(path), path);
        Scene.Result r = Scene.Export(doc, Path.Combine(dir, "all.glb"), dir, 2048);
        byte[] glb = File.ReadAllBytes(Path.Combine(dir, "all.glb"));
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        // Per the GLB layout, the total file length is stored at byte 8 and the JSON chunk length
        // at byte 12, and the JSON itself starts at byte 20.
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        int length = BitConverter.ToInt32(glb, 12);
        var gltf = Json.Read(Encoding.UTF8.GetString(glb, 20, length));
        // Quads as two triangles each; the hidden object is left out.
        Assert.Equal(10, r.Triangles);
        // Only position accessors carry min and max here, so the list follows the mesh order,
        // floor first and the block fifth.
        var positions = Json.Arr(Json.Get(gltf, "accessors")).Where(a => Json.Get(a, "min") != null).ToList();
        // Metres, Y up: the 10 m floor runs to x = 10 and z = -10; the block sits at its transform.
        Assert.Equal(new object[] { 10.0, 0.0, 0.0 }, Json.Arr(Json.Get(positions[0], "max")));
        Assert.Equal(new object[] { 0.0, 0.0, -10.0 }, Json.Arr(Json.Get(positions[0], "min")));
        // Block: x = 6000 mm becomes 6, and y runs from 1000 to 1500 mm, so z = -(1000 + 500) /
        // 1000 = -1.5.
        Assert.Equal(new object[] { 6.0, 0.0, -1.5 }, Json.Arr(Json.Get(positions[4], "min")));
        var materials = Json.Arr(Json.Get(gltf, "materials"));
        Assert.Equal(5, materials.Count);
        // Glass has a transparency of 0.5, so its material is blended.
        Assert.Equal("BLEND", Json.Str(materials[2], "alphaMode"));
        // Only the user's texture is embedded, scaled to the limit; the library material goes as a finish.
        Assert.Single(Json.Arr(Json.Get(gltf, "images")));
        // Oak uses big.png as well, yet it gets no texture because it is sent as a finish.
        Assert.Null(Json.Get(Json.Get(materials[3], "pbrMetallicRoughness"), "baseColorTexture"));
        Assert.Equal("oak-natural", r.Finishes["Oak [vrt:oak-natural]"]);
        var view = Json.Arr(Json.Get(gltf, "bufferViews"))[(int)Json.Num(Json.Arr(Json.Get(gltf, "images"))[0], "bufferView", -1)];
        // The binary chunk starts after the JSON chunk and an 8-byte chunk header, at 20 + length
        // + 8; the image is at its buffer view's offset within that chunk.
        using (var image = SKBitmap.Decode(glb.AsSpan(28 + length + (int)Json.Num(view, "byteOffset", 0)))) Assert.Equal(2048, image.Width);
        Assert.Equal(new[] { "gone.jpg" }, r.MissingTextures);
        // The Perspective camera at (5000, 5000, 1600) mm becomes (5, 1.6, -5) in metres with Y
        // up.
        Assert.Equal(new[] { 5.0, 1.6, -5.0 }, (double[])r.Start["position"]);
        // Of the two named views, only Inside becomes a stop.
        Assert.Equal("Inside", Json.Str(Assert.Single(r.Stops), "name"));

        doc.Selected.Add(doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).First(o => o.Attributes.Name == "Glass"));
        r = Scene.Export(doc, Path.Combine(dir, "selected.glb"), dir, 2048);
        // With Glass selected, only its one quad is exported: 2 triangles.
        Assert.True(r.SelectionOnly && r.Triangles == 2);

        string lines = Service.Model(dir, "lines", f => f.Objects.AddLine(Point3d.Origin, new Point3d(1, 0, 0)));
        // A model of lines only has nothing to triangulate, so Export throws.
        var empty = Assert.Throws<InvalidOperationException>(() => Scene.Export(new RhinoDoc(Rhino.FileIO.File3dm.Read(lines), lines), Path.Combine(dir, "none.glb"), dir, 0));
        Assert.Equal("empty", empty.Message);
    }
}
