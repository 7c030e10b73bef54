// Stand-in for RhinoCommon, the API that Rhino hands its plug-ins: only the members the plug-in
// calls. The document is a Rhino3dm File3dm; geometry, materials and views are Rhino3dm's own types.
// Prompts and the list dialog print to the console and read the host's input; its end is Esc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler EscapeKeyPressed;

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void Wait() { } // no window messages to pump

        internal static void Escape() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
    }

    public class RhinoDoc
    {
        internal readonly File3dm File;
        internal readonly List<RhinoObject> All = new List<RhinoObject>();
        internal readonly List<RhinoObject> Selected = new List<RhinoObject>();

        internal RhinoDoc(File3dm file, string path)
        {
            File = file;
            Name = System.IO.Path.GetFileName(path);
            foreach (File3dmObject o in file.Objects)
                All.Add(o.Geometry is InstanceReferenceGeometry ? new InstanceObject(this, o) : new RhinoObject(this, o));
        }

        public string Name { get; }
        public UnitSystem ModelUnitSystem => File.Settings.ModelUnitSystem;
        public File3dmStringTable Strings => File.Strings;
        public MaterialTable Materials => new MaterialTable(File);
        public ObjectTable Objects => new ObjectTable(this);
        public ViewTable Views => new ViewTable(File);
        public IEnumerable<ViewInfo> NamedViews => File.NamedViews;

        internal Layer Layer(int index) => index < 0 ? null : File.AllLayers.FindIndex(index);
    }
}

namespace Rhino.DocObjects.Tables
{
    public class MaterialTable
    {
        readonly File3dm file;
        internal MaterialTable(File3dm file) => this.file = file;

        /// <summary>
        /// ignoreDeletedMaterials is ignored in this stub, and the first material with exactly that
        /// name wins.
        /// </summary>
        public int Find(string name, bool ignoreDeletedMaterials)
        {
            Material m = file.AllMaterials.FirstOrDefault(x => x.Name == name);
            return m == null ? -1 : m.Index;
        }

        public int Add(Material material) => file.AllMaterials.AddMaterial(material);
    }

    public class ObjectTable
    {
        readonly RhinoDoc doc;
        internal ObjectTable(RhinoDoc doc) => this.doc = doc;

        /// <summary>
        /// This stub ignores both flags and returns every selected object, lights and grips
        /// included, where RhinoCommon filters by them.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => doc.Selected.ToArray();

        /// <summary>Top-level objects only: instance definition members are reached through their instances.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            return doc.All.Where(o => !o.Attributes.IsInstanceDefinitionObject && o.Matches(settings)).ToArray();
        }
    }

    public class ViewTable
    {
        readonly File3dm file;
        internal ViewTable(File3dm file) => this.file = file;

        /// <summary>
        /// Always the file's first saved view, or null when there is none, rather than the view
        /// active in Rhino's window.
        /// </summary>
        public RhinoView ActiveView => file.Views.Count > 0 ? new RhinoView(file.Views[0].Viewport) : null;

        /// <summary>
        /// Does nothing here, whereas Rhino redraws its views.
        /// </summary>
        public void Redraw() { }
    }
}

namespace Rhino.DocObjects
{
    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects = true, LockedObjects = true, HiddenObjects, IncludeLights, IncludeGrips, VisibleFilter;
    }

    public class RhinoObject
    {
        internal readonly RhinoDoc Doc;
        readonly File3dmObject source;

        internal RhinoObject(RhinoDoc doc, File3dmObject source) { Doc = doc; this.source = source; }

        /// <summary>The file's own attributes, so changes are kept without a copy.</summary>
        public ObjectAttributes Attributes => source.Attributes;
        public GeometryBase Geometry => source.Geometry;

        /// <summary>A mesh itself, or the render meshes cached with an extrusion or each Brep face.</summary>
        public Mesh[] GetMeshes(MeshType type)
        {
            if (Geometry is Mesh) return new[] { (Mesh)Geometry };
            if (Geometry is Extrusion) return new[] { ((Extrusion)Geometry).GetMesh(type) }.Where(m => m != null).ToArray();
            if (Geometry is Brep) return ((Brep)Geometry).Faces.Select(f => f.GetMesh(type)).Where(m => m != null).ToArray();
            return new Mesh[0];
        }

        /// <summary>The stand-in has no mesher, so no meshes are made.</summary>
        public int CreateMeshes(MeshType type, MeshingParameters parameters, bool ignoreCustomParameters) => 0;

        /// <summary>
        /// frontMaterial is ignored, and only the layer and object material sources are handled.
        /// The stub gives null when no index applies, where Rhino falls back to its default
        /// material.
        /// </summary>
        public Material GetMaterial(bool frontMaterial)
        {
            Layer layer = Doc.Layer(Attributes.LayerIndex);
            int index = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer ? (layer == null ? -1 : layer.RenderMaterialIndex) : Attributes.MaterialIndex;
            return index < 0 ? null : Doc.File.AllMaterials.FindIndex(index);
        }

        /// <summary>
        /// Always true and does nothing; changes made through Attributes are already in the file.
        /// </summary>
        public bool CommitChanges() => true;

        internal bool Matches(ObjectEnumeratorSettings s)
        {
            Layer layer = Doc.Layer(Attributes.LayerIndex);
            if (Geometry is Light && !s.IncludeLights) return false;
            if (!Attributes.Visible || Attributes.Mode == ObjectMode.Hidden || (layer != null && !layer.IsVisible)) return s.HiddenObjects && !s.VisibleFilter;
            if (Attributes.Mode == ObjectMode.Locked || (layer != null && layer.IsLocked)) return s.LockedObjects;
            return s.NormalObjects;
        }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, File3dmObject source) : base(doc, source) { }

        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
        public InstanceDefinition InstanceDefinition => new InstanceDefinition(Doc, ((InstanceReferenceGeometry)Geometry).ParentIdefId);
    }

    public class InstanceDefinition
    {
        readonly RhinoDoc doc;
        readonly Guid id;
        internal InstanceDefinition(RhinoDoc doc, Guid id) { this.doc = doc; this.id = id; }

        public RhinoObject[] GetObjects()
        {
            InstanceDefinitionGeometry d = doc.File.AllInstanceDefinitions.FirstOrDefault(x => x.Id == id);
            Guid[] ids = d == null ? new Guid[0] : d.GetObjectIds();
            return doc.All.Where(o => ids.Contains(o.Attributes.ObjectId)).ToArray();
        }
    }

    public static class ObjectAttributesExtensions
    {
        /// <summary>
        /// Only the object colour and the layer colour are resolved: any other colour source gives
        /// the layer colour, unlike Rhino, which also handles colour from the material and from the
        /// parent.
        /// </summary>
        public static Color DrawColor(this ObjectAttributes attributes, RhinoDoc doc)
        {
            Layer layer = doc.Layer(attributes.LayerIndex);
            return attributes.ColorSource == ObjectColorSource.ColorFromObject || layer == null ? attributes.ObjectColor : layer.Color;
        }
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(ViewportInfo viewport) => ActiveViewport = new RhinoViewport(viewport);
        public RhinoViewport ActiveViewport { get; }
    }

    public class RhinoViewport
    {
        readonly ViewportInfo info;
        internal RhinoViewport(ViewportInfo info) => this.info = info;

        public bool IsPerspectiveProjection => info.IsPerspectiveProjection;
        public Point3d CameraLocation => info.CameraLocation;
        public Vector3d CameraDirection => info.CameraDirection;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn { }
}

namespace Rhino.Input
{
    public enum GetResult { Cancel, Nothing, Option, String }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        internal readonly string Off, On;
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; Off = offValue; On = onValue; }
        public bool CurrentValue { get; set; }
    }

    public class CommandLineOption
    {
        internal readonly string Name;
        internal readonly string[] Values;
        internal readonly OptionToggle Toggle;
        internal int Index;

        internal CommandLineOption(string name, string[] values, int current, OptionToggle toggle) { Name = name; Values = values; CurrentListOptionIndex = current; Toggle = toggle; }

        public int CurrentListOptionIndex { get; private set; }

        internal string Shown
        {
            get { return Values != null ? Name + "=" + Values[CurrentListOptionIndex] : Toggle != null ? Name + "=" + (Toggle.CurrentValue ? Toggle.On : Toggle.Off) : Name; }
        }

        /// <summary>A name alone flips a toggle; Name=Value sets a list or toggle. False when the value fits neither.</summary>
        internal bool Set(string value)
        {
            if (value == null) { if (Toggle != null) Toggle.CurrentValue = !Toggle.CurrentValue; return true; }
            string[] values = Toggle != null ? new[] { Toggle.Off, Toggle.On } : Values ?? new string[0];
            int i = Array.FindIndex(values, v => v.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            if (Toggle != null) Toggle.CurrentValue = i == 1; else CurrentListOptionIndex = i;
            return true;
        }
    }

    public class GetOption
    {
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        string prompt = "";
        CommandLineOption chosen;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public int AddOption(string englishName) => Add(new CommandLineOption(englishName, null, 0, null));
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) => Add(new CommandLineOption(englishOptionName, listValues.ToArray(), listCurrentIndex, null));
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption(englishName, null, 0, toggleValue));

        /// <summary>Option indices count from 1, as in Rhino.</summary>
        int Add(CommandLineOption option) { options.Add(option); option.Index = options.Count; return option.Index; }

        public int OptionIndex() => chosen == null ? -1 : chosen.Index;
        public CommandLineOption Option() => chosen;

        public GetResult Get()
        {
            while (true)
            {
                string line = Host.Ask(prompt + " ( " + string.Join("  ", options.Select(o => o.Shown)) + " )");
                if (line == null) return GetResult.Cancel;
                if (line.Trim().Length == 0) return GetResult.Nothing;
                string[] parts = line.Trim().Split('=', 2);
                chosen = options.Find(o => o.Name.Equals(parts[0].Trim(), StringComparison.OrdinalIgnoreCase));
                if (chosen != null && chosen.Set(parts.Length > 1 ? parts[1].Trim() : null)) return GetResult.Option;
                RhinoApp.WriteLine("Unknown command option \"" + line.Trim() + "\".");
            }
        }
    }

    public class GetString
    {
        string prompt = "", fallback, result;
        bool acceptNothing;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void SetDefaultString(string defaultValue) => fallback = defaultValue;
        public void AcceptNothing(bool enable) => acceptNothing = enable;
        public string StringResult() => result;

        public GetResult GetLiteralString()
        {
            string line = Host.Ask(prompt + (fallback == null ? "" : " <" + fallback + ">"));
            if (line == null) return GetResult.Cancel;
            if (line.Length == 0 && acceptNothing) return GetResult.Nothing;
            result = line;
            return GetResult.String;
        }
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        /// <summary>Prints the items numbered from 1; a number or an item's text picks it, anything else is Esc (null).</summary>
        public static object ShowListBox(string title, string message, IList values)
        {
            RhinoApp.WriteLine(title + ": " + message);
            for (int i = 0; i < values.Count; i++) RhinoApp.WriteLine("  " + (i + 1) + ". " + values[i]);
            string line = (Host.Ask("Choose") ?? "").Trim();
            int n;
            if (int.TryParse(line, out n) && n >= 1 && n <= values.Count) return values[n - 1];
            return values.Cast<object>().FirstOrDefault(v => line.Length > 0 && string.Equals(v.ToString(), line, StringComparison.OrdinalIgnoreCase));
        }
    }
}
