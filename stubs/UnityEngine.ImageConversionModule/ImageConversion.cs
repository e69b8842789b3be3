// Stand-in for the engine's UnityEngine.ImageConversionModule assembly: LoadImage decodes the
// PNG with the StbImageSharp package into the texture, bottom row first as the engine stores it.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            var pixels = new Color32[image.Width * image.Height];
            for (int i = 0; i < pixels.Length; i++)
            {
                int source = ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width) * 4;
                pixels[i] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
            }
            tex.Reinitialize(image.Width, image.Height);
            tex.SetPixels32(pixels);
            return true;
        }
    }
}
