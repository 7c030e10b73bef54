using Rhino.PlugIns;

namespace Pritanex.RhinoPlugin
{
    /// <summary>The plug-in Rhino creates on load; Rhino finds the commands beside it.</summary>
    public class VrTecturePlugIn : PlugIn
    {
    }
}
