/*
 * Asks where to publish the model, exports it to a temporary GLB through Scene.Export and uploads
 * it with the chosen target. It then remembers the resulting tour, space and style in the
 * document. The account's tours are fetched once and decide which options are offered. A target
 * chosen earlier is read back from the document string that a successful publish writes. Every
 * prompt can cancel the command, and the temporary folder is deleted however the export and upload
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Pritanex.RhinoPlugin
{
    /// <summary>
    /// Publishes the current model as the walkable model of a space in vr-tecture. The model is the
    /// Rhino file exported as GLB; surfaces keep their vertex normals and every object carries its
    /// material look.
    /// </summary>
    public class PublishCommand : Command
    {
        public override string EnglishName { get { return "vrtPublish"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (Store.Token == null)
            {
                RhinoApp.WriteLine("vr-tecture: run vrtConnect first to connect your account.");
                return Result.Nothing;
            }

            // Everything the target question needs is on the account, so fetch it once.
            var fetched = Ui.Wait(() => Api.Tours());
            if (Ui.Fail(fetched)) return Result.Failure;
            var tours = Json.Arr(Json.Get(fetched, "tours"));
            // The target saved by an earlier publish, under the pritanex section; while this is
            // null the UpdateLastTour option is left out.
            Dictionary<string, object> remembered = Json.Obj(Json.Read(doc.Strings.GetValue("pritanex", "target") ?? ""));

            var target = new PublishTarget();
            var go = new GetOption();
            go.SetCommandPrompt("Publish to");
            // Options that are not added keep -1, which OptionIndex never returns for a chosen
            // option, so they cannot match.
            int updateLast = -1, pickTour = -1;
            if (remembered != null && tours.Exists(t => Json.Str(t, "id", "") == Json.Str(remembered, "tour", "")))
                updateLast = go.AddOption("UpdateLastTour");
            int asNew = go.AddOption("NewTour");
            if (tours.Count > 0) pickTour = go.AddOption("ExistingTour");

            string[] sizes = { "1024", "2048", "4096", "Original" };
            int sizeIndex = 1; // 2048
            int optSize = go.AddOptionList("TextureLimit", sizes, sizeIndex);
            var startView = new OptionToggle(true, "No", "Yes");
            var stops = new OptionToggle(true, "No", "Yes");
            go.AddOptionToggle("StartFromView", ref startView);
            go.AddOptionToggle("NamedViewsAsStops", ref stops);

            int res = -1;
            // Picking TextureLimit or a toggle prompts again. Only one of the three target options
            // ends the loop, and any result other than an option, such as Esc or Enter, cancels.
            while (res < 0)
            {
                if (go.Get() != GetResult.Option) return Result.Cancel;
                int opt = go.OptionIndex();
                if (opt == optSize) sizeIndex = go.Option().CurrentListOptionIndex;
                else if (opt == updateLast || opt == asNew || opt == pickTour) res = opt;
            }
            target.UseStart = startView.CurrentValue;
            target.UseStops = stops.CurrentValue;

            // Used as the suggested tour title here and also passed into the request body later.
            string defaultTitle = string.IsNullOrEmpty(doc.Name) ? "Untitled tour" : Path.GetFileNameWithoutExtension(doc.Name);
            if (res == updateLast)
            {
                // Offered only when the remembered tour still exists; space and style are
                // recognised by their identifiers.
                target.Existing = true;
                target.Tour = Json.Str(remembered, "tour", "");
                target.Space = Json.Str(remembered, "space", "+");
                target.Style = Json.Str(remembered, "style", "+");
            }
            else if (res == pickTour)
            {
                // The id is appended so tours with the same title still give distinct labels for
                // IndexOf.
                var tourNames = tours.ConvertAll(t => Json.Str(t, "title", "") + "  #" + Json.Str(t, "id", ""));
                object chosenTour = Ui.Pick("vr-tecture", "Which tour?", tourNames);
                int ti = chosenTour == null ? -1 : tourNames.IndexOf(chosenTour.ToString());
                if (ti < 0) return Result.Cancel;
                target.Existing = true;
                target.Tour = Json.Str(tours[ti], "id", "");

                var spaces = Json.Arr(Json.Get(tours[ti], "spaces"));
                var spaceNames = spaces.ConvertAll(s => Json.Str(s, "title", ""));
                // The extra entry sits after all spaces, so an index equal to spaces.Count means a
                // new space.
                spaceNames.Add("+ New space");
                object chosenSpace = Ui.Pick("vr-tecture", "Which space (room) of the tour?", spaceNames);
                int si = chosenSpace == null ? -1 : spaceNames.IndexOf(chosenSpace.ToString());
                if (si < 0) return Result.Cancel;

                if (si < spaces.Count)
                {
                    target.Space = Json.Str(spaces[si], "id", "");
                    var styles = Json.Arr(Json.Get(spaces[si], "styles"));
                    var styleNames = styles.ConvertAll(s => "Replace: " + Json.Str(s, "title", ""));
                    styleNames.Add("+ New style");
                    object chosenStyle = Ui.Pick("vr-tecture", "Replace a style with this model, or add a new one?", styleNames);
                    int styIndex = chosenStyle == null ? -1 : styleNames.IndexOf(chosenStyle.ToString());
                    if (styIndex < 0) return Result.Cancel;
                    // An existing style is replaced by its id; the last entry asks for a new style
                    // name instead.
                    if (styIndex < styles.Count) target.Style = Json.Str(styles[styIndex], "id", "");
                    else if (!Ask("Style name (for example: Warm oak)", "", out target.StyleTitle)) return Result.Cancel;
                }
                else if (!Ask("Space name (for example: Living room)", "", out target.SpaceTitle)
                         || !Ask("Style name (for example: Warm oak)", "", out target.StyleTitle)) return Result.Cancel;
            }
            else
            {
                // A new tour needs a title, which defaults to the file name, plus a first space
                // and style.
                if (!Ask("Tour title", defaultTitle, out target.Title)
                    || !Ask("Space name (for example: Living room)", "", out target.SpaceTitle)
                    || !Ask("Style name (for example: Warm oak)", "", out target.StyleTitle)) return Result.Cancel;
            }

            // A fresh folder per run, named from the first 8 hex digits of a new Guid, holds the
            // GLB and the prepared textures.
            string dir = Path.Combine(Path.GetTempPath(), "pritanex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                RhinoApp.WriteLine("vr-tecture: exporting the model…");
                RhinoApp.Wait();
                // Original maps to 0 and is passed to the exporter as the limit; otherwise the
                // label is parsed, so index 1 gives 2048.
                int limit = sizeIndex == 3 ? 0 : int.Parse(sizes[sizeIndex]);
                Scene.Result exported;
                try { exported = Scene.Export(doc, Path.Combine(dir, "model.glb"), dir, limit); }
                catch (InvalidOperationException err)
                {
                    // Scene.Export throws "empty" when no triangles were written and "size" when
                    // the file exceeds its byte limit; every code except empty goes through
                    // Strings.Error.
                    RhinoApp.WriteLine("vr-tecture: " + (err.Message == "empty" ? "nothing to publish: no visible (or selected) surfaces or meshes." : Strings.Error(err.Message)));
                    return Result.Failure;
                }
                // Size is shown in units of 1048576 bytes, so 5242880 bytes print as 5.0 MB.
                RhinoApp.WriteLine(string.Format("vr-tecture: {0:N0} triangles, {1} materials ({2} from the library), {3:0.0} MB{4}. Uploading…",
                    exported.Triangles, exported.Materials, exported.Finishes.Count,
                    exported.Bytes / 1048576.0, exported.SelectionOnly ? ", selected objects only" : ""));
                if (exported.MissingTextures.Count > 0)
                    RhinoApp.WriteLine("vr-tecture: " + exported.MissingTextures.Count + " texture file(s) were not found and are left out: " + string.Join(", ", exported.MissingTextures.GetRange(0, Math.Min(3, exported.MissingTextures.Count))));

                var body = target.Body(Json.Str(Store.Account, "lang", "en"), exported.Finishes, exported.Start, exported.Stops, defaultTitle);
                string glb = Path.Combine(dir, "model.glb");
                var done = Ui.Wait(() => Api.UploadAndPublish(glb, exported.FileName, body));
                if (Ui.Fail(done)) return Result.Failure;

                string share = Json.Str(Json.Get(done, "tour"), "share", "");
                // Stores the ids the server returned, which is what makes UpdateLastTour available
                // on the next run.
                doc.Strings.SetString("pritanex", "target", Json.Write(new Dictionary<string, object> {
                    { "tour", Json.Str(Json.Get(done, "tour"), "id", "") },
                    { "space", Json.Str(Json.Get(done, "space"), "id", "") },
                    { "style", Json.Str(Json.Get(done, "style"), "id", "") },
                    { "share", share }
                }));
                RhinoApp.WriteLine("vr-tecture: published. Your client opens the tour with this link: " + share);
                Ui.Open(share);
                return Result.Success;
            }
            finally { try { Directory.Delete(dir, true); } catch (Exception) { } }
        }

        /// <summary>
        /// Returns false only when the prompt is cancelled. Pressing Enter on an empty line keeps
        /// the fallback, and typed text is trimmed.
        /// </summary>
        static bool Ask(string prompt, string fallback, out string value)
        {
            value = fallback;
            var g = new GetString();
            g.SetCommandPrompt(prompt);
            // With no fallback there is no default, so an empty answer leaves value as the empty
            // string.
            if (!string.IsNullOrEmpty(fallback)) g.SetDefaultString(fallback);
            g.AcceptNothing(true);
            GetResult r = g.GetLiteralString();
            if (r == GetResult.Cancel) return false;
            if (r == GetResult.String) value = g.StringResult().Trim();
            return true;
        }
    }
}
