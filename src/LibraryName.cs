using System;
using System.Collections.Generic;

namespace Pritanex.RhinoPlugin
{
    /// <summary>A library material's name in the document carries its catalogue id: "Oak [vrt:oak-01]".</summary>
    internal static class LibraryName
    {
        const string Mark = " [vrt:";

        public static string Make(string display, string id) { return display + Mark + id + "]"; }

        /// <summary>The id a made name carries when the catalogue knows it, else null.</summary>
        public static string IdOf(string name, HashSet<string> known)
        {
            int at = name == null ? -1 : name.LastIndexOf(Mark, StringComparison.Ordinal);
            if (at < 0 || !name.EndsWith("]", StringComparison.Ordinal)) return null;
            string id = name.Substring(at + Mark.Length, name.Length - at - Mark.Length - 1);
            return known.Contains(id) ? id : null;
        }
    }
}
