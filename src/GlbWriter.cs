/*
 * Builds a glTF 2.0 binary file in memory and writes it out with Save. Material registers each
 * material once per key, along with its texture images. Add turns one call's vertex lists into
 * accessors and appends a primitive. Every array, image or vertex data, goes through View, which
 * appends it to the single shared buffer `bin`, so accessors and images refer to views by index,
 * and primitives refer to accessors and materials by index. Material indices are handed to Add, so
 * Material must come first for the primitive that uses it. Finishes fills up as a side effect of
 * Material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pritanex.RhinoPlugin
{
    /// <summary>
    /// Collects triangles and materials into one glTF 2.0 binary (GLB): one mesh with a primitive per
    /// Add, positions scaled by Unit and turned from Rhino's Z-up to glTF's Y-up.
    /// </summary>
    internal class GlbWriter
    {
        /// <summary>
        /// Scales positions only, not normals; each Add reads it when called, so set it before the
        /// first Add.
        /// </summary>
        public double Unit = 1;
        /// <summary>
        /// Running total over all Add calls; empty Adds add nothing.
        /// </summary>
        public int Triangles;
        /// <summary>Material name to library id, for the materials that the tour shows from its library.</summary>
        public readonly Dictionary<string, string> Finishes = new Dictionary<string, string>();

        readonly string generator;
        /// <summary>
        /// The one glTF buffer; each view's byteOffset is its length at the moment that view was
        /// appended.
        /// </summary>
        readonly MemoryStream bin = new MemoryStream();
        /// <summary>
        /// Save emits these lists in order, so a list position is the glTF index other entries
        /// point to; entries are only ever appended.
        /// </summary>
        readonly List<object> materials = new List<object>(), primitives = new List<object>(), accessors = new List<object>(),
            views = new List<object>(), images = new List<object>(), textures = new List<object>();
        /// <summary>
        /// materialOf is keyed by the caller's key; textureOf is keyed by file path, so an image
        /// shared by several materials is embedded once.
        /// </summary>
        readonly Dictionary<string, int> materialOf = new Dictionary<string, int>(), textureOf = new Dictionary<string, int>();

        public GlbWriter(string generator) { this.generator = generator; }

        /// <summary>(x, y, z) in Rhino is (x, z, -y) in glTF, times scale.</summary>
        static double[] YUp(double[] v, double scale) { return new[] { v[0] * scale, v[2] * scale, -v[1] * scale }; }

        /// <summary>The glTF material index for the key; the first call for a key makes it.</summary>
        public int Material(string key, PbrMaterial pbr)
        {
            int index;
            // A key seen before returns its first index, and the pbr passed this time is ignored.
            if (materialOf.TryGetValue(key, out index)) return index;
            var look = new Dictionary<string, object>
            {
                { "baseColorFactor", new[] { pbr.R, pbr.G, pbr.B, pbr.Opacity } }, { "metallicFactor", pbr.Metal }, { "roughnessFactor", pbr.Roughness }
            };
            // Texture reads the file now; if reading throws, the material is neither added nor
            // cached.
            if (pbr.ColorTexture != null) look["baseColorTexture"] = new Dictionary<string, object> { { "index", Texture(pbr.ColorTexture) } };
            var material = new Dictionary<string, object> { { "name", pbr.Name ?? "" }, { "pbrMetallicRoughness", look } };
            // Only opacity below 1 gets BLEND; otherwise glTF's default OPAQUE applies.
            if (pbr.Opacity < 1) material["alphaMode"] = "BLEND";
            // Keyed by material name, so two keys with the same name keep the library id of the
            // later one.
            if (pbr.Library != null) Finishes[pbr.Name] = pbr.Library;
            materials.Add(material);
            // The new material's index is its position in materials, cached for the key.
            return materialOf[key] = materials.Count - 1;
        }

        int Texture(string file)
        {
            int index;
            if (textureOf.TryGetValue(file, out index)) return index;
            // The file is embedded byte for byte, with no conversion.
            byte[] data = File.ReadAllBytes(file);
            // The MIME type is chosen from the first byte only: 0x89 begins the PNG signature, and
            // anything else, an empty file included, is labelled JPEG.
            images.Add(new Dictionary<string, object> { { "bufferView", View(data, 0) }, { "mimeType", data.Length > 0 && data[0] == 0x89 ? "image/png" : "image/jpeg" } });
            // One texture per image, whose source is the image just added, so images and textures
            // stay one-to-one.
            textures.Add(new Dictionary<string, object> { { "source", images.Count - 1 } });
            return textureOf[file] = textures.Count - 1;
        }

        /// <summary>Appends data to the binary chunk, 4-byte aligned. Target 0 is none (images).</summary>
        int View(byte[] data, int target)
        {
            // The offset is always a multiple of 4, because each earlier write was padded; for
            // example, a 10-byte image at offset 0 leaves the next view at 12.
            var view = new Dictionary<string, object> { { "buffer", 0 }, { "byteOffset", bin.Length }, { "byteLength", data.Length } };
            // Vertex data passes 34962 and index data 34963; images pass 0 and so get no target.
            if (target != 0) view["target"] = target;
            bin.Write(data, 0, data.Length);
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            views.Add(view);
            return views.Count - 1;
        }

        int Accessor(Array values, int size, int componentType, string type, int target, double[] min = null, double[] max = null)
        {
            // Buffer.ByteLength counts the bytes of the primitive array, so 6 floats give 24
            // bytes, copied raw in the machine's byte order.
            var data = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, data, 0, data.Length);
            // count is elements per vertex: 4 vertices give 12 floats with size 3, so count 4.
            // componentType 5126 is float and 5125 is unsigned int.
            var accessor = new Dictionary<string, object> { { "bufferView", View(data, target) }, { "componentType", componentType }, { "count", values.Length / size }, { "type", type } };
            // min and max are always passed together; only POSITION uses them.
            if (min != null) { accessor["min"] = min; accessor["max"] = max; }
            accessors.Add(accessor);
            return accessors.Count - 1;
        }

        /// <summary>
        /// One primitive. uvs may be null; V is flipped for glTF after scaling. flipWinding swaps the
        /// second and third corner of every triangle.
        /// </summary>
        public void Add(int material, List<double[]> positions, List<double[]> normals, List<double[]> uvs, List<int[]> triangles, double uScale, double vScale, bool flipWinding)
        {
            // No triangles means no accessors, no buffer bytes and no primitive, whatever
            // positions were given.
            if (triangles.Count == 0) return;
            // normals and uvs (when given) must have at least as many entries as positions, or
            // indexing throws.
            int n = positions.Count;
            float[] pos = new float[n * 3], nrm = new float[n * 3];
            // The extremes start at the opposite ends, so the first vertex replaces them.
            double[] min = { double.MaxValue, double.MaxValue, double.MaxValue }, max = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i < n; i++)
            {
                // Normals use scale 1, so they are only rotated and keep their length.
                double[] p = YUp(positions[i], Unit), q = YUp(normals[i], 1);
                for (int k = 0; k < 3; k++)
                {
                    pos[i * 3 + k] = (float)p[k];
                    nrm[i * 3 + k] = (float)q[k];
                    // Bounds are taken from the float-cast values, so they match the stored data
                    // exactly.
                    min[k] = Math.Min(min[k], (float)p[k]);
                    max[k] = Math.Max(max[k], (float)p[k]);
                }
            }
            var attributes = new Dictionary<string, object>
            {
                { "POSITION", Accessor(pos, 3, 5126, "VEC3", 34962, min, max) },
                { "NORMAL", Accessor(nrm, 3, 5126, "VEC3", 34962) }
            };
            if (uvs != null)
            {
                var uv = new float[n * 2];
                // U is scaled, and V becomes 1 minus scaled V for glTF's top-left origin: v 0.1 at
                // vScale 1 gives 0.9, and v 0.25 at vScale 2 gives 0.5.
                for (int i = 0; i < n; i++) { uv[i * 2] = (float)(uvs[i][0] * uScale); uv[i * 2 + 1] = (float)(1 - uvs[i][1] * vScale); }
                attributes["TEXCOORD_0"] = Accessor(uv, 2, 5126, "VEC2", 34962);
            }
            // 32-bit indices, so a primitive is not limited to 65536 vertices.
            var indices = new uint[triangles.Count * 3];
            for (int t = 0; t < triangles.Count; t++)
            {
                indices[t * 3] = (uint)triangles[t][0];
                // With flipWinding, corners (a, b, c) are stored as (a, c, b), which reverses
                // which side counts as the front face.
                indices[t * 3 + 1] = (uint)triangles[t][flipWinding ? 2 : 1];
                indices[t * 3 + 2] = (uint)triangles[t][flipWinding ? 1 : 2];
            }
            // One primitive per Add, all inside the single mesh that Save writes.
            primitives.Add(new Dictionary<string, object> { { "attributes", attributes }, { "indices", Accessor(indices, 1, 5125, "SCALAR", 34963) }, { "material", material } });
            Triangles += triangles.Count;
        }

        /// <summary>
        /// Returns the byte length of the written file.
        /// </summary>
        public long Save(string path, string name)
        {
            var gltf = new Dictionary<string, object>
            {
                { "asset", new Dictionary<string, object> { { "version", "2.0" }, { "generator", generator } } },
                { "scene", 0 },
                { "scenes", new[] { new Dictionary<string, object> { { "name", name }, { "nodes", new[] { 0 } } } } },
                { "nodes", new[] { new Dictionary<string, object> { { "name", name }, { "mesh", 0 } } } },
                { "meshes", new[] { new Dictionary<string, object> { { "name", name }, { "primitives", primitives } } } },
                { "materials", materials }, { "accessors", accessors }, { "bufferViews", views },
                { "buffers", new[] { new Dictionary<string, object> { { "byteLength", bin.Length } } } }
            };
            // images and textures are written only when there is at least one, since glTF does not
            // allow empty arrays there.
            if (images.Count > 0) { gltf["images"] = images; gltf["textures"] = textures; }
            byte[] json = Encoding.UTF8.GetBytes(Json.Write(gltf));
            // Pads the JSON to a multiple of 4: 1001 bytes gives a pad of 3.
            int pad = (4 - json.Length % 4) % 4; // the JSON chunk is padded with spaces
            // The 12-byte header, an 8-byte header for each chunk, then the chunk data; bin needs
            // no pad here because View already aligned it.
            long total = 12 + 8 + json.Length + pad + 8 + bin.Length;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // BinaryWriter writes little-endian, as GLB requires, so these constants land as
                // the ASCII tags.
                w.Write(0x46546C67u); // "glTF"
                w.Write(2u);
                w.Write((uint)total);
                w.Write((uint)(json.Length + pad));
                w.Write(0x4E4F534Au); // "JSON"
                w.Write(json);
                for (int i = 0; i < pad; i++) w.Write((byte)' ');
                // The BIN chunk is written even when bin is empty.
                w.Write((uint)bin.Length);
                w.Write(0x004E4942u); // "BIN"
                // GetBuffer can be longer than the stream, so only bin.Length bytes are written.
                w.Write(bin.GetBuffer(), 0, (int)bin.Length);
            }
            return total;
        }

        /// <summary>A viewpoint in metres, Y up, with a unit direction; null when the direction has no length.</summary>
        public static Dictionary<string, object> Pose(double[] location, double[] direction, string name, double unitScale)
        {
            double length = Math.Sqrt(direction[0] * direction[0] + direction[1] * direction[1] + direction[2] * direction[2]);
            // The negated test also returns null for a NaN length.
            if (!(length > 0)) return null;
            // Scaling by 1/length normalises the direction: Rhino (0, 3, 4) has length 5 and
            // becomes glTF (0, 0.8, -0.6).
            var pose = new Dictionary<string, object> { { "position", YUp(location, unitScale) }, { "direction", YUp(direction, 1 / length) } };
            if (name != null) pose["name"] = name;
            return pose;
        }
    }
}
