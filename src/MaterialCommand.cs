/*
 * Lets the user pick a catalogue material and assigns it to the selected objects. It reuses a
 * document material with the same generated name, or adds one coloured with the item's average
 * colour. The fetched catalogue is also cached as catalog.json, which the exporter reads to
 * recognise library materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Pritanex.RhinoPlugin
{
    /// <summary>
    /// Applies a material from the vr-tecture catalogue to the selected objects. Inside the document
    /// the material is a plain material with the catalogue's average colour; in the tour the library
    /// version is shown at full quality.
    /// </summary>
    public class MaterialCommand : Command
    {
        public override string EnglishName { get { return "vrtMaterial"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var fetched = Ui.Wait(() => Api.Catalog());
            if (Ui.Fail(fetched)) return Result.Failure;
            // The cache is only a side effect: a write error is ignored and the command carries
            // on.
            try { File.WriteAllText(Store.Cache("catalog.json"), Json.Write(fetched)); }
            catch (IOException) { }

            var items = Json.Arr(Json.Get(Json.Get(fetched, "materials"), "items"));
            var cats = Json.Obj(Json.Get(Json.Get(fetched, "materials"), "cats")) ?? new Dictionary<string, object>();
            var names = new List<string>();
            foreach (object m in items)
            {
                List<object> cat = Json.Arr(Json.Get(cats, Json.Str(m, "cat", "")));
                // Labels read category then name: a first category entry of Wood and an English
                // name of Oak give "Wood / Oak". Without a category, only the name (or the id) is
                // shown.
                names.Add((cat.Count > 0 ? cat[0] + " / " : "") + Json.Str(m, "en", Json.Str(m, "id", "")));
            }
            object chosen = Ui.Pick("vr-tecture library", "A library material is shown at full quality, at real-world scale, in the tour.", names);
            // IndexOf returns the first match, so two items with the same label both resolve to
            // the earlier one.
            int index = chosen == null ? -1 : names.IndexOf(chosen.ToString());
            if (index < 0) return Result.Cancel;

            string id = Json.Str(items[index], "id", "");
            string name = LibraryName.Make(Json.Str(items[index], "en", id), id);
            int materialIndex = doc.Materials.Find(name, true);
            if (materialIndex < 0)
            {
                materialIndex = doc.Materials.Add(new Rhino.DocObjects.Material { Name = name, DiffuseColor = Scene.Hex(Json.Str(items[index], "avg", "#c8c8c8")) });
            }

            int applied = 0;
            foreach (RhinoObject o in doc.Objects.GetSelectedObjects(false, false))
            {
                // Setting the source to the object makes the assigned index take effect instead of
                // a layer or parent material.
                o.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                o.Attributes.MaterialIndex = materialIndex;
                o.CommitChanges();
                applied++;
            }
            doc.Views.Redraw();
            // Having no selection still counts as success, because the material has been added to
            // the document either way.
            RhinoApp.WriteLine(applied > 0
                ? "vr-tecture: \"" + name + "\" applied to " + applied + " object(s)."
                : "vr-tecture: \"" + name + "\" is in the document. Select objects first to apply it, or assign it in the Materials panel.");
            return Result.Success;
        }
    }
}
