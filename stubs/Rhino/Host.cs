// Stand-in for Rhino, the CAD program that loads the plug-in (Rhino is not on these machines).
// Its start: loads the plug-in by path, creates its plug-in class and commands, opens a .3dm through
// Rhino3dm and runs the lines typed at "Command:". Not Rhino's code; only what the plug-in calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino.Runtime;

static class Host
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/Rhino -- <plug-in dll> <model.3dm>");
            return 2;
        }
        string dll = Path.GetFullPath(args[0]);
        Type[] types = new PlugInContext(dll).LoadFromAssemblyPath(dll).GetTypes();
        object plugIn = Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract));
        var commands = types.Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract)
            .Select(t => (Command)Activator.CreateInstance(t)).ToDictionary(c => c.EnglishName, StringComparer.OrdinalIgnoreCase);
        File3dm file = File3dm.Read(args[1]);
        if (file == null)
        {
            Console.Error.WriteLine("Unable to open " + args[1]);
            return 1;
        }
        var doc = new RhinoDoc(file, args[1]);
        RhinoApp.WriteLine("Loaded " + plugIn.GetType().Name + " (" + string.Join(", ", commands.Keys) + "). Opened " + doc.Name + ".");
        // Ctrl+C plays the part of Esc and leaves the host running.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; RhinoApp.Escape(); };
        string line;
        while ((line = Ask("Command")) != null)
        {
            string[] words = line.Trim().Split(' ', 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            Command command;
            if (words[0].Length == 0) continue;
            if (Is(words[0], "Exit")) break;
            if (Is(words[0], "SelNone")) doc.Selected.Clear();
            else if (Is(words[0], "SelAll") || Is(words[0], "SelName"))
            {
                int before = doc.Selected.Count;
                foreach (DocObjects.RhinoObject o in doc.Objects.GetObjectList(new DocObjects.ObjectEnumeratorSettings { LockedObjects = false }))
                    if ((Is(words[0], "SelAll") || Is(o.Attributes.Name ?? "", arg)) && !doc.Selected.Contains(o)) doc.Selected.Add(o);
                RhinoApp.WriteLine((doc.Selected.Count - before) + " object(s) added to selection.");
            }
            else if (commands.TryGetValue(words[0], out command)) command.Run(doc);
            else RhinoApp.WriteLine("Unknown command: " + words[0]);
        }
        return 0;
    }

    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Shows a prompt and reads the answer; null at end of input. Piped answers are echoed.</summary>
    internal static string Ask(string prompt)
    {
        Console.Write(prompt + ": ");
        string line = Console.ReadLine();
        if (Console.IsInputRedirected) Console.WriteLine(line ?? "");
        return line;
    }
}

/// <summary>Loads the plug-in with its own packages, sharing RhinoCommon and Rhino3dm with the host.</summary>
class PlugInContext : AssemblyLoadContext
{
    readonly AssemblyDependencyResolver deps;

    public PlugInContext(string path) => deps = new AssemblyDependencyResolver(path);

    protected override Assembly Load(AssemblyName name)
    {
        if (name.Name == "RhinoCommon" || name.Name == "Rhino3dm") return null;
        string path = deps.ResolveAssemblyToPath(name);
        return path == null ? null : LoadFromAssemblyPath(path);
    }

    protected override IntPtr LoadUnmanagedDll(string name)
    {
        string path = deps.ResolveUnmanagedDllToPath(name);
        return path == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }
}
