// Stand-in for Unity's UnityEngine.ImageConversion. LoadImage reads a PNG's size from its header and
// resizes the texture to it; no pixels are decoded, since nothing here renders them.
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>False, with the texture left as it was, for data that is no PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // The signature is followed by the IHDR chunk: length, type, then width and height.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = ReadBigEndian(data, 16);
            int height = ReadBigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            return tex.Reinitialize(width, height);
        }

        private static int ReadBigEndian(byte[] data, int offset) => data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }
}
