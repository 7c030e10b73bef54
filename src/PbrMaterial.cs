namespace Pritanex.RhinoPlugin
{
    /// <summary>A material's look as glTF carries it. Colours are 0–1; Library is a catalogue id.</summary>
    internal class PbrMaterial
    {
        public string Name, Library, ColorTexture;
        public double R, G, B, Opacity = 1, Roughness = 1, Metal;
    }
}
