/*
 * Runs each user-facing command of the plug-in end to end by typing lines into a host process
 * against a local service process, then checks the printed transcript, the credential file and
 * what the service returns. Every test gets a fresh service and temporary folder through the field
 * and Dispose, because xUnit builds a new instance of the class per test. Host calls chain as
 * Type, Connect and WaitFor, and End closes input and returns all output, so any assertions on the
 * transcript come after End.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Pritanex.RhinoPlugin.Tests;

/// <summary>Each job from the host's command line against the service stand-in.</summary>
public sealed class JobTests : IDisposable
{
    readonly Service service = new Service();

    public void Dispose() { service.Dispose(); }

    [Fact]
    public void HostLoadsThePlugInThatConnectsAndDisconnects()
    {
        // The unknown command is typed before connecting, and the line must still appear in the
        // transcript.
        var host = new Host(service, service.House()).Type("vrtFoo").Connect(service);
        // The token is read now because disconnecting deletes the credential file, and it is used
        // at the end to show the service no longer accepts it.
        string token = Json.Str(Json.Read(File.ReadAllText(service.Credential)), "token");
        // Disconnecting twice must print the same message both times, even with no credential
        // left.
        string text = host.Type("vrtConnect", "vrtDisconnect", "vrtDisconnect").End();
        Assert.Contains("(vrtConnect, vrtDisconnect, vrtMaterial, vrtPublish). Opened house.3dm.", text);
        Assert.Contains("Unknown command: vrtFoo", text);
        Assert.Contains("vr-tecture: connected as Ada Architect. Use vrtDisconnect", text);
        Assert.Equal(2, Regex.Matches(text, "vr-tecture: disconnected.").Count);
        Assert.False(File.Exists(service.Credential));
        // The old token is sent straight to the service, so the check covers revocation on the
        // service side, not just the deleted file.
        Assert.Equal("unauthorized", Json.Str(service.Get("/api/tours", token), "code"));
    }

    [Fact]
    public void ConnectEndsOnAnExpiredLinkAStoreFailureAndNoService()
    {
        // This service is started with a one-unit expiry, and the link is never approved, so
        // connecting ends with the link error.
        using (var quick = new Service("--expires 1"))
            Assert.Contains("vr-tecture: " + Strings.Error("link_expired"), new Host(quick, quick.House()).Type("vrtConnect").End());

        string notAFolder = Path.Combine(service.Dir, "taken");
        // A plain file sits where the config folder should be, so saving the credential fails
        // after the link is approved.
        File.WriteAllText(notAFolder, "");
        var host = new Host(service, service.House(), config: notAFolder).Type("vrtConnect");
        service.Get("/link?code=" + host.WaitFor("browser: (\\w+)"));
        Assert.Contains("vr-tecture: " + Strings.Error("store"), host.End());

        // FreePort returns a port that was free a moment ago, so nothing is listening there and
        // connecting hits the network error.
        string offline = new Host(service, service.House(), host: "http://127.0.0.1:" + Service.FreePort()).Type("vrtConnect").End();
        Assert.Contains("vr-tecture: " + Strings.Error("network"), offline);
    }

    [Fact]
    public void MaterialIsAddedOnceAppliedAndPublishedAsALibraryFinish()
    {
        string text = new Host(service, service.House()).Connect(service)
            .Type("SelName a", "vrtMaterial", "1", "SelNone", "SelName b", "vrtMaterial", "Wood / Natural oak", "SelNone", "vrtMaterial", "")
            .Type("vrtMaterial", "3", "vrtPublish", "NewTour", "", "", "").End();
        // Picking by number and picking by the category and name path must give the same material,
        // which is added once and applied twice.
        Assert.Equal(2, Regex.Matches(text, "\"Natural oak \\[vrt:oak-natural\\]\" applied to 1 object\\(s\\)").Count);
        // With nothing selected, the third catalogue entry is only added to the document.
        Assert.Contains("\"White marble [vrt:marble-white]\" is in the document", text);
        // a and b share the one library material; c keeps its display colour.
        Assert.Contains("6 triangles, 2 materials (1 from the library)", text);
        // Choosing materials must leave the catalogue cached under the config folder set by Host.
        Assert.True(File.Exists(Path.Combine(service.Dir, "config", "vr-tecture", "cache", "catalog.json")));
        // Follows the share link printed on publish to the tour, then takes the first style of the
        // first space.
        var style = Json.Arr(Json.Get(Json.Arr(Json.Get(Json.Get(service.Get(Regex.Match(text, "with this link: (\\S+)").Groups[1].Value), "tour"), "spaces"))[0], "styles"))[0];
        // Finishes map the document's material name to its catalogue id rather than embedding the
        // material.
        Assert.Equal("oak-natural", Json.Str(Json.Get(style, "finishes"), "Natural oak [vrt:oak-natural]"));
    }

    [Fact]
    public void PublishUploadsTheModelAndRemembersTheTarget()
    {
        // Publishing before connecting must stop with a hint, and the later answers create a tour,
        // a space and a style.
        var host = new Host(service, service.House()).Type("vrtPublish").Connect(service)
            .Type("vrtPublish", "NewTour", "Open house", "Hall", "Oak");
        string share = host.WaitFor("with this link: (\\S+)");
        // UpdateLastTour reuses the remembered target, and ExistingTour picks a tour and space by
        // number; the empty last answer takes the default style title.
        string text = host.Type("vrtPublish", "UpdateLastTour", "vrtPublish", "ExistingTour", "1", "2", "Kitchen", "").End();
        Assert.Contains("vr-tecture: run vrtConnect first", text);
        // All three publishes print the same link, so each one went to the same tour.
        Assert.Equal(3, Regex.Matches(text, "with this link: " + share).Count);
        var tour = Json.Get(service.Get(share), "tour");
        Assert.Equal("Open house", Json.Str(tour, "title"));
        var spaces = Json.Arr(Json.Get(tour, "spaces"));
        Assert.Equal(new[] { "Hall", "Kitchen" }, spaces.ConvertAll(s => Json.Str(s, "title")));
        var styles = Json.Arr(Json.Get(spaces[0], "styles"));
        // Updating Hall must replace its style, not add a second one.
        Assert.Single(styles);
        Assert.Equal("house.glb", Json.Str(Json.Get(styles[0], "model"), "name"));
        Assert.Equal("Style 1", Json.Str(Json.Arr(Json.Get(spaces[1], "styles"))[0], "title"));
    }
}
