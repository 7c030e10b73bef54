using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Rhino;

namespace Pritanex.RhinoPlugin
{
    internal static class Ui
    {
        /// <summary>Runs the call off the command thread and keeps Rhino responsive until it ends.</summary>
        public static T Wait<T>(Func<T> call)
        {
            Task<T> task = Task.Run(call);
            while (!task.Wait(50)) RhinoApp.Wait();
            return task.Result;
        }

        /// <summary>False for an "ok" result; otherwise prints the error's sentence and returns true.</summary>
        public static bool Fail(object result)
        {
            if (Json.Bool(result, "ok")) return false;
            RhinoApp.WriteLine("vr-tecture: " + Strings.Error(Json.Str(result, "code", "")));
            return true;
        }

        /// <summary>Opens the link in the default browser, or prints it when no browser opens.</summary>
        public static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
            catch (Exception) { RhinoApp.WriteLine("vr-tecture: open this link in your browser: " + url); }
        }

        public static object Pick(string title, string message, List<string> items) { return Rhino.UI.Dialogs.ShowListBox(title, message, items); }
    }
}
