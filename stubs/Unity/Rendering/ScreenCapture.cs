// Stand-in for Unity's ScreenCapture (UnityEngine): nothing is drawn, so a capture is a blank (black)
// PNG of the screen's size times superSize, a real file that image tools open.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int scale = Mathf.Max(1, superSize);
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The file is written at once, inside this call. Unity instead takes the capture
                // at the end of the current frame, so there the file appears only later.
                using var file = File.Create(filename);
                Png.WriteBlank(file, Screen.width * scale, Screen.height * scale);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message);
            }
        }
    }

    /// <summary>A minimal PNG writer: 8-bit RGB, no filtering, zlib data written row by row.</summary>
    internal static class Png
    {
        private static readonly uint[] CrcTable = MakeCrcTable();

        public static void WriteBlank(Stream output, int width, int height)
        {
            output.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });

            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;  // bit depth
            header[9] = 2;  // colour type: RGB
            WriteChunk(output, "IHDR", header);

            using (var data = new MemoryStream())
            {
                using (var z = new ZLibStream(data, CompressionLevel.Fastest, true))
                {
                    var row = new byte[1 + width * 3]; // filter byte 0, then black pixels
                    for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
                }
                WriteChunk(output, "IDAT", data.ToArray());
            }
            WriteChunk(output, "IEND", Array.Empty<byte>());
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            output.Write(head);
            output.Write(data);
            uint crc = Crc(0xFFFFFFFFu, head, 4, 4);
            crc = Crc(crc, data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc);
            output.Write(tail);
        }

        private static uint Crc(uint crc, byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++) crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
