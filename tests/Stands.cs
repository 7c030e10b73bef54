/*
 * Builds the processes and models the tests run against. Service starts a separate web process on
 * a free loopback port with its own temporary folder, waits until it answers, and can fetch JSON
 * from it. Host starts the host program with the plug-in and a model, points it at that service
 * and config folder through environment variables, and collects everything it prints. Connect ties
 * the two together by approving the printed code through the service. The assembly attribute turns
 * parallel tests off because tests change process-wide environment and run separate processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pritanex.RhinoPlugin.Tests;

// The service stand-in on a free loopback port, with a temporary folder for the test.
public sealed class Service : IDisposable
{
    static readonly DirectoryInfo Bins = new DirectoryInfo(AppContext.BaseDirectory); // tests/bin/<configuration>/net10.0/
    static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// The port is only reserved when the process binds it, so the URL is fixed before the process
    /// starts.
    /// </summary>
    public readonly string Url = "http://127.0.0.1:" + FreePort(), Dir = Directory.CreateTempSubdirectory("vrt-test").FullName;
    readonly Process process;

    public Service(string options = "")
    {
        // The output is redirected and read asynchronously so the process never blocks on a full
        // pipe.
        process = Process.Start(new ProcessStartInfo("dotnet", Bin("stubs/vr-tecture", "vr-tecture") + " --urls " + Url + " --interval 2 " + options) { RedirectStandardOutput = true });
        process.BeginOutputReadLine();
        // Polls every 100 ms for up to 100 tries, about 10 s; Get returns null until the port
        // accepts connections, and the loop gives up silently after the last try.
        for (int i = 0; i < 100 && Get("/api/catalog") == null; i++) Thread.Sleep(100);
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released again so the caller can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Bins is tests/bin/&lt;configuration&gt;/net10.0, so four parents reach the repository root;
    /// for example, Bin("stubs/Rhino", "RhinoCommon") gives
    /// &lt;root&gt;/stubs/Rhino/bin/&lt;configuration&gt;/net10.0/RhinoCommon.dll.
    /// </summary>
    public static string Bin(string project, string name) { return Path.Combine(Bins.Parent.Parent.Parent.Parent.FullName, project, "bin", Bins.Parent.Name, "net10.0", name + ".dll"); }

    // A path or a full address; null while the service is not up.
    public object Get(string path, string token = null)
    {
        // Full addresses such as share links are used as they are; anything else is joined onto
        // the service URL.
        var request = new HttpRequestMessage(HttpMethod.Get, path.StartsWith("http") ? path : Url + path);
        request.Headers.Add("Authorization", "Bearer " + token);
        // The request is sent synchronously; only connection failures are caught, and they return
        // null.
        try { return Json.Read(Http.Send(request).Content.ReadAsStringAsync().Result); }
        catch (HttpRequestException) { return null; }
    }

    public string Credential { get { return Path.Combine(Dir, "config", "vr-tecture", "credential.json"); } }

    /// <summary>
    /// The process is killed and awaited before the folder is deleted.
    /// </summary>
    public void Dispose() { process.Kill(); process.WaitForExit(); Directory.Delete(Dir, true); }

    public static string Model(string dir, string name, Action<File3dm> fill)
    {
        var file = new File3dm();
        // Millimetres, so exported positions are these values divided by 1000.
        file.Settings.ModelUnitSystem = Rhino.UnitSystem.Millimeters;
        fill(file);
        file.Write(Path.Combine(dir, name + ".3dm"), 8);
        return Path.Combine(dir, name + ".3dm");
    }

    // A square quad at z = 0, with UVs.
    public static Mesh Quad(double x, double y, double size)
    {
        var m = new Mesh();
        m.Vertices.Add(x, y, 0); m.Vertices.Add(x + size, y, 0); m.Vertices.Add(x + size, y + size, 0); m.Vertices.Add(x, y + size, 0);
        m.TextureCoordinates.Add(0, 0); m.TextureCoordinates.Add(1, 0); m.TextureCoordinates.Add(1, 1); m.TextureCoordinates.Add(0, 1);
        // One quad face over the four corners, which export turns into two triangles.
        m.Faces.AddFace(0, 1, 2, 3);
        return m;
    }

    // Objects a, b and c, a quad each.
    public string House() { return Model(Dir, "house", f => { foreach (string n in new[] { "a", "b", "c" }) f.Objects.AddMesh(Quad(0, n[0], 1000), new ObjectAttributes { Name = n }); }); }
}

// The host stand-in with the plug-in and a model, fed typed lines as a user would.
public sealed class Host
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public Host(Service service, string model, string config = null, string host = null)
    {
        // Runs the RhinoCommon build as the program, with the plug-in assembly and the model path
        // as its arguments.
        var info = new ProcessStartInfo("dotnet", Service.Bin("stubs/Rhino", "RhinoCommon") + " " + Service.Bin("src", "Pritanex.RhinoPlugin") + " " + model) { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The host override lets a test point the plug-in at an address where nothing is
        // listening.
        info.Environment["VRTECTURE_HOST"] = host ?? service.Url;
        info.Environment["XDG_CONFIG_HOME"] = config ?? Path.Combine(service.Dir, "config");
        process = Process.Start(info);
        // Output events arrive on another thread, so every read and write of the buffer takes the
        // same lock.
        process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public Host Type(params string[] lines)
    {
        // Each string is one typed line, so an empty string answers a prompt with an empty line.
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
        return this;
    }

    // The pattern's first group, once the output shows it.
    public string WaitFor(string pattern)
    {
        // Up to 300 tries 100 ms apart, about 30 s; on timeout the host is ended and its whole
        // output goes into the message.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
        {
            Match m;
            lock (output) m = Regex.Match(output.ToString(), pattern);
            // The pattern must have a group, which is why the connect check wraps its text in
            // parentheses.
            if (m.Success) return m.Groups[1].Value;
        }
        throw new TimeoutException(pattern + " not in:\n" + End());
    }

    // Approves the code as the account owner would in the browser.
    public Host Connect(Service service)
    {
        Type("vrtConnect");
        // A GET on the link with the printed code approves it.
        service.Get("/link?code=" + WaitFor("browser: (\\w+)"));
        WaitFor("(connected as)");
        return this;
    }

    // End of input quits the host; all it printed.
    public string End()
    {
        process.StandardInput.Close();
        // Waiting with no timeout also waits for the redirected output to be read, so the buffer
        // is complete when it is returned.
        process.WaitForExit();
        return output.ToString();
    }
}
