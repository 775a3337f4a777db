/*
 * Builds an uncompressed AVI from a Bitmap the caller draws into. Open sizes that bitmap and
 * writes a provisional header, each AddFrame appends the bitmap's current pixels as one chunk, and
 * Close writes the index and rewrites the header with the final counts. Calls must go Open, then
 * AddFrame any number of times, then Close, because the header sizes and the index depend on how
 * many frames were added.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dicom
{
    // Writes an uncompressed AVI: RIFF 'AVI ', hdrl, movi with a '00db' 24-bit DIB chunk a frame, idx1.
    // Each frame is the Bitmap as drawn, its rows bottom-up as a DIB has them.
    public class AviWriter2
    {
        BinaryWriter writer;
        Bitmap bitmap;
        int frameRate, width, height, frameSize, frames;

        public Bitmap Open(string fileName, int frameRate, int width, int height)
        {
            this.frameRate = frameRate;
            this.width = width;
            this.height = height;
            bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            // Each DIB row is padded to a multiple of 4 bytes: width 10 gives 30 bytes, (30 + 3) /
            // 4 * 4 = 32, and that times height is one frame.
            frameSize = (width * 3 + 3) / 4 * 4 * height;
            writer = new BinaryWriter(File.Create(fileName));
            WriteHeader();
            return bitmap;
        }

        public void AddFrame()
        {
            var bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] data = new byte[frameSize];
            for (int y = 0; y < height; y++)
                Marshal.Copy(bits.Scan0 + (height - 1 - y) * bits.Stride, data, y * bits.Stride, bits.Stride);
            bitmap.UnlockBits(bits);
            Write("00db", frameSize);
            writer.Write(data);
            frames++;
        }

        public void Close()
        {
            Write("idx1", 16 * frames);
            for (int f = 0; f < frames; f++)
            {
                // Offsets count from the 'movi' code: 4 bytes, then 8 header bytes plus frameSize
                // for each earlier frame; 0x10 flags each frame as a key frame.
                Write("00db", 0x10, 4 + f * (8 + frameSize), frameSize);
            }
            // Seeks back to byte 0 and overwrites the provisional header, now that frames holds
            // the total.
            WriteHeader();
            writer.Close();
        }

        void WriteHeader()
        {
            // Size of the movi list: its 'movi' code plus 8 + frameSize a frame, so 4 when Open
            // calls this with no frames.
            int movi = 4 + frames * (8 + frameSize);
            writer.Seek(0, SeekOrigin.Begin);
            // The hdrl list is 192 bytes (4 + avih 64 + strl list 124), so the avih frame count
            // sits at byte 48 and the first frame's pixels start at byte 232; frameRate must not
            // be zero, since it divides 1000000.
            Write("RIFF", 4 + 200 + 8 + movi + 8 + 16 * frames, "AVI ", "LIST", 192, "hdrl",
                "avih", 56, 1000000 / frameRate, frameSize * frameRate, 0, 0x10, frames, 0, 1, frameSize, width, height, 0, 0, 0, 0,
                "LIST", 116, "strl", "strh", 56, "vids", "DIB ", 0, 0, 0, 1, frameRate, 0, frames, frameSize, -1, 0, 0, width | height << 16,
                "strf", 40, 40, width, height, 1 | 24 << 16, 0, frameSize, 0, 0, 0, 0, "LIST", movi, "movi");
        }

        // Each string a four-character code, each number a 32-bit little-endian value.
        void Write(params object[] values)
        {
            foreach (object v in values)
            {
                if (v is string fourcc) writer.Write(Encoding.ASCII.GetBytes(fourcc)); else writer.Write((int)v);
            }
        }
    }
}
