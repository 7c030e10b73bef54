using System;
using System.IO;
using SkiaSharp;

namespace Pritanex.RhinoPlugin
{
    internal static class Images
    {
        /// <summary>
        /// A PNG or JPEG that glTF can carry, fitted to limit pixels on its longer side when limit &gt; 0:
        /// the file itself when it already is one, else a new file in tmpDir. Null when it is no image.
        /// </summary>
        public static string Ready(string path, string tmpDir, int limit)
        {
            using (SKCodec codec = SKCodec.Create(path))
            {
                if (codec == null) return null;
                bool jpeg = codec.EncodedFormat == SKEncodedImageFormat.Jpeg;
                int longer = Math.Max(codec.Info.Width, codec.Info.Height);
                bool fits = limit <= 0 || longer <= limit;
                if (fits && (jpeg || codec.EncodedFormat == SKEncodedImageFormat.Png)) return path;
                double scale = fits ? 1 : (double)limit / longer;
                using (SKBitmap source = SKBitmap.Decode(codec))
                using (SKBitmap scaled = source.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
                using (SKData data = scaled.Encode(jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90))
                {
                    string ready = Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + (jpeg ? ".jpg" : ".png"));
                    File.WriteAllBytes(ready, data.ToArray());
                    return ready;
                }
            }
        }
    }
}
