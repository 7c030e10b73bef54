/*
 * Builds one GLB from the selected objects, or from all visible objects when nothing is selected,
 * and returns statistics and camera poses. Export passes each target to Add, which expands block
 * instances recursively, meshes each object and hands triangles to GlbWriter. MaterialOf turns
 * each object's material or display colour into a PbrMaterial under a key. A bounding box built
 * from the meshes is shared by reference across Add calls and later limits which cameras become
 * the start view and stops. Library materials are recognised by ids from the catalogue cache and
 * skip texture preparation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Pritanex.RhinoPlugin
{
    /// <summary>
    /// Writes the visible objects of the document (or only the selected ones) into one GLB:
    /// instances expanded, geometry scaled to metres, each object with its material or, without
    /// one, its display colour. Texture files travel along.
    /// </summary>
    internal static class Scene
    {
        /// <summary>
        /// Compared in Export against the size of the file after it has been saved.
        /// </summary>
        public const long MaxBytes = 41943040L; // 40 MB, the publishing limit

        public class Result
        {
            public long Bytes;
            public int Triangles;
            public int Materials;
            public bool SelectionOnly;
            public Dictionary<string, object> Start;
            public Dictionary<string, string> Finishes = new Dictionary<string, string>();
            public List<object> Stops = new List<object>();
            public List<string> MissingTextures = new List<string>();
            /// <summary>
            /// Material keys already counted, so Materials counts distinct looks rather than
            /// objects.
            /// </summary>
            public HashSet<string> Keys = new HashSet<string>();
            public string FileName = "model.glb";
        }

        /// <summary>
        /// Reads #rrggbb by fixed positions, so "#c8c8c8" gives 200, 200, 200; a null, short or
        /// non-hex string falls back to that same grey.
        /// </summary>
        public static Color Hex(string hex)
        {
            try
            {
                return Color.FromArgb(
                    Convert.ToInt32(hex.Substring(1, 2), 16),
                    Convert.ToInt32(hex.Substring(3, 2), 16),
                    Convert.ToInt32(hex.Substring(5, 2), 16));
            }
            catch (Exception) { return Color.FromArgb(200, 200, 200); }
        }

        /// <summary>
        /// Ids from the catalogue cached by vrtMaterial. When reading the file raises an
        /// IOException, the set is empty and no material counts as a library one.
        /// </summary>
        static HashSet<string> LibraryIds()
        {
            var ids = new HashSet<string>();
            try
            {
                var catalog = Json.Read(System.IO.File.ReadAllText(Store.Cache("catalog.json")));
                foreach (object m in Json.Arr(Json.Get(Json.Get(catalog, "materials"), "items")))
                    ids.Add(Json.Str(m, "id", ""));
            }
            catch (System.IO.IOException) { }
            return ids;
        }

        public static Result Export(RhinoDoc doc, string path, string tmpDir, int textureLimit)
        {
            var r = new Result();
            // Factor from model units to metres, for example 0.001 for millimetres; the writer and
            // the camera poses both receive it.
            double unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            var writer = new GlbWriter("vr-tecture for Rhino (" + Api.Host + ")") { Unit = unitScale };
            var known = LibraryIds();
            var textures = new Dictionary<string, string>(); // texture path -> prepared file

            // Used only when nothing is selected: locked objects are included, while hidden
            // objects, lights and grips are not.
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = true, HiddenObjects = false,
                IncludeLights = false, IncludeGrips = false, VisibleFilter = true
            };
            // If nothing is selected the whole document is exported; otherwise only the selection.
            List<RhinoObject> selectedList = new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
            r.SelectionOnly = selectedList.Count > 0;
            IEnumerable<RhinoObject> targets = r.SelectionOnly
                ? selectedList
                : doc.Objects.GetObjectList(settings);
            var box = BoundingBox.Empty;
            foreach (RhinoObject obj in targets)
                Add(doc, obj, Transform.Identity, writer, known, textures, tmpDir, textureLimit, r, ref box, 0);
            // Thrown before saving so the caller can report that there was nothing to publish.
            if (writer.Triangles == 0) throw new InvalidOperationException("empty");

            r.Triangles = writer.Triangles;
            string docBase = string.IsNullOrEmpty(doc.Name) ? "model" : System.IO.Path.GetFileNameWithoutExtension(doc.Name);
            r.Bytes = writer.Save(path, docBase);
            // The file is already written when this is thrown; the caller's folder cleanup removes
            // it.
            if (r.Bytes > MaxBytes) throw new InvalidOperationException("size");
            foreach (var f in writer.Finishes) r.Finishes[f.Key] = f.Value;

            // Asset filenames get an ASCII-only stem.
            var file = new StringBuilder();
            // Keeps ASCII letters, digits, hyphen, underscore and space, so "Villa Ü-1" becomes
            // "Villa -1"; if nothing is left, the stem is model.
            foreach (char c in docBase) if (c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ')) file.Append(c);
            r.FileName = (file.Length > 0 ? file.ToString().Trim() : "model") + ".glb";
            // Checks X and Y only, in model units like the meshes, so a camera above the model
            // still counts as inside; an invalid box lets every point pass.
            Func<Point3d, bool> inside = p => !box.IsValid || (p.X >= box.Min.X && p.X <= box.Max.X && p.Y >= box.Min.Y && p.Y <= box.Max.Y);

            RhinoView view = doc.Views.ActiveView;
            // The active camera becomes the start pose only in a perspective view and only when it
            // stands over the model.
            if (view != null && view.ActiveViewport.IsPerspectiveProjection && inside(view.ActiveViewport.CameraLocation))
            {
                RhinoViewport v = view.ActiveViewport;
                r.Start = GlbWriter.Pose(new[] { v.CameraLocation.X, v.CameraLocation.Y, v.CameraLocation.Z },
                    new[] { v.CameraDirection.X, v.CameraDirection.Y, v.CameraDirection.Z }, null, unitScale);
            }
            foreach (ViewInfo named in doc.NamedViews)
            {
                if (r.Stops.Count >= 20) break; // the web renderer shows a handful of views as stops
                ViewportInfo v = named.Viewport;
                // Parallel views and cameras outside the box are skipped and don't count toward
                // the limit of 20.
                if (v == null || !v.IsPerspectiveProjection || !inside(v.CameraLocation)) continue;
                var pose = GlbWriter.Pose(new[] { v.CameraLocation.X, v.CameraLocation.Y, v.CameraLocation.Z },
                    new[] { v.CameraDirection.X, v.CameraDirection.Y, v.CameraDirection.Z }, named.Name, unitScale);
                if (pose != null) r.Stops.Add(pose);
            }
            return r;
        }

        /// <summary>
        /// Recurses through instance definitions with the accumulated transform, so nested blocks
        /// land in their world position; depth counts block levels.
        /// </summary>
        static void Add(RhinoDoc doc, RhinoObject obj, Transform xform, GlbWriter writer, HashSet<string> known, Dictionary<string, string> textures, string tmpDir, int limit, Result r, ref BoundingBox box, int depth)
        {
            var instance = obj as InstanceObject;
            if (instance != null)
            {
                if (depth > 8) return; // guard against definitions nested too deeply or referencing their own ancestor
                // The parent's transform applies after the instance's own, so a block placed
                // inside another block is moved by both.
                Transform t = xform * instance.InstanceXform;
                foreach (RhinoObject child in instance.InstanceDefinition.GetObjects())
                    Add(doc, child, t, writer, known, textures, tmpDir, limit, r, ref box, depth + 1);
                return;
            }
            // Only mesh and surface-like geometry is exported; curves, points, text and similar
            // objects are skipped.
            if (!(obj.Geometry is Mesh) && !(obj.Geometry is Brep) && !(obj.Geometry is Extrusion) && !(obj.Geometry is SubD) && !(obj.Geometry is Surface)) return;

            Mesh[] sources;
            var asMesh = obj.Geometry as Mesh;
            if (asMesh != null) sources = new[] { asMesh };
            else
            {
                // The render meshes, created first when the object has none yet.
                sources = obj.GetMeshes(MeshType.Render);
                if (sources == null || sources.Length == 0)
                {
                    // Meshes with default parameters when the object has no render mesh yet.
                    obj.CreateMeshes(MeshType.Render, MeshingParameters.Default, false);
                    sources = obj.GetMeshes(MeshType.Render);
                }
            }
            if (sources == null || sources.Length == 0) return;

            int material = MaterialOf(doc, obj, writer, known, textures, tmpDir, limit, r);
            foreach (Mesh m in sources)
            {
                if (m == null || m.Faces.Count == 0) continue;
                // Works on a copy so that computing normals and transforming don't change the
                // document's mesh.
                var mesh = m.DuplicateMesh();
                // Normals are recomputed when their count differs from the vertex count, since
                // each vertex below reads one normal by index.
                if (mesh.Normals.Count != mesh.Vertices.Count) mesh.Normals.ComputeNormals();
                if (!xform.IsIdentity) mesh.Transform(xform);
                box.Union(mesh.GetBoundingBox(true)); // for keeping viewpoints inside the model

                int count = mesh.Vertices.Count;
                var pos = new List<double[]>(count);
                var nrm = new List<double[]>(count);
                // UVs are written only when there is exactly one per vertex; otherwise the mesh
                // goes without texture coordinates.
                var uv = mesh.TextureCoordinates != null && mesh.TextureCoordinates.Count == count ? new List<double[]>(count) : null;
                for (int i = 0; i < count; i++)
                {
                    Point3f v = mesh.Vertices[i];
                    Vector3f n = mesh.Normals[i];
                    pos.Add(new[] { (double)v.X, (double)v.Y, (double)v.Z });
                    nrm.Add(new[] { (double)n.X, (double)n.Y, (double)n.Z });
                    if (uv != null) { Point2f t = mesh.TextureCoordinates[i]; uv.Add(new[] { (double)t.X, (double)t.Y }); }
                }
                // Quads split into triangles A-B-C and A-C-D, so the capacity allows two triangles
                // per face.
                var indices = new List<int[]>(mesh.Faces.Count * 2);
                foreach (MeshFace f in mesh.Faces)
                {
                    indices.Add(new[] { f.A, f.B, f.C });
                    if (f.IsQuad) indices.Add(new[] { f.A, f.C, f.D });
                }
                writer.Add(material, pos, nrm, uv, indices, 1, 1, false);
            }
        }

        /// <summary>
        /// Returns the writer's index for the object's look, which is identified by draw colour or
        /// by material id.
        /// </summary>
        static int MaterialOf(RhinoDoc doc, RhinoObject obj, GlbWriter writer, HashSet<string> known, Dictionary<string, string> textures, string tmpDir, int limit, Result r)
        {
            Rhino.DocObjects.Material m = obj.GetMaterial(true);
            Color drawColor = obj.Attributes.DrawColor(doc);
            // A negative index means the object has no document material, so its display colour
            // stands in.
            bool byObject = m == null || m.Index < 0;
            string key = byObject ? "colour:" + drawColor.ToArgb() : "material:" + m.Id;

            var pbr = new PbrMaterial();
            if (byObject)
            {
                pbr.Name = "Object colour";
                pbr.R = drawColor.R / 255.0; pbr.G = drawColor.G / 255.0; pbr.B = drawColor.B / 255.0;
            }
            else
            {
                pbr.Name = string.IsNullOrEmpty(m.Name) ? "Material " + m.Index : m.Name;
                pbr.R = m.DiffuseColor.R / 255.0; pbr.G = m.DiffuseColor.G / 255.0; pbr.B = m.DiffuseColor.B / 255.0;
                // Transparency 0 gives opacity 1 and transparency 1 gives 0.15.
                pbr.Opacity = 1.0 - 0.85 * Math.Max(0.0, Math.Min(1.0, m.Transparency));
                // Shine at MaxShine gives roughness 0.1, and no shine gives 1.
                pbr.Roughness = 1.0 - 0.9 * Math.Max(0.0, Math.Min(1.0, m.Shine / Rhino.DocObjects.Material.MaxShine));

                Texture bitmap = m.GetBitmapTexture();
                try
                {
                    // Physically based values override the ones above; if reading them throws, the
                    // values computed so far stay.
                    if (m.IsPhysicallyBased)
                    {
                        PhysicallyBasedMaterial pb = m.PhysicallyBased;
                        pbr.R = pb.BaseColor.R; pbr.G = pb.BaseColor.G; pbr.B = pb.BaseColor.B;
                        pbr.Roughness = pb.Roughness; pbr.Metal = pb.Metallic;
                        // The lower of the two opacities wins, so transparency set in either place
                        // shows.
                        pbr.Opacity = Math.Min(pbr.Opacity, pb.Opacity);
                        bitmap = pb.GetTexture(TextureType.PBR_BaseColor) ?? bitmap;
                    }
                }
                catch (Exception) { }

                pbr.Library = LibraryName.IdOf(pbr.Name, known); // shipped materials keep their full-quality renderer
                string texturePath = bitmap != null && bitmap.Enabled && bitmap.FileReference != null ? bitmap.FileReference.FullPath : null;
                // Textures are prepared only for non-library materials. A missing file is listed
                // by name, and the material keeps its colour.
                if (pbr.Library == null && !string.IsNullOrEmpty(texturePath))
                {
                    if (!System.IO.File.Exists(texturePath))
                    {
                        // Only the file name is reported, not the folder.
                        if (!r.MissingTextures.Contains(System.IO.Path.GetFileName(texturePath))) r.MissingTextures.Add(System.IO.Path.GetFileName(texturePath));
                    }
                    else
                    {
                        string prepared;
                        // Caches the prepared file by source path, so a texture shared by several
                        // materials is processed once per export.
                        if (!textures.TryGetValue(texturePath, out prepared))
                        {
                            prepared = Images.Ready(texturePath, tmpDir, limit);
                            textures[texturePath] = prepared;
                        }
                        pbr.ColorTexture = prepared;
                    }
                }
            }

            int index = writer.Material(key, pbr);
            // HashSet.Add is true only for a new key, so further objects with the same look don't
            // raise the count.
            if (r.Keys.Add(key)) r.Materials++;
            return index;
        }
    }
}
