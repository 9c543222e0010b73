// Stand-in for the FTIR camera: plays image files.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Equis.Xna.Input
{
    /// <summary>
    /// Loops over the png files of folder FTIR_CAPTURE in name order at 30 frames per second, as
    /// grey bytes; with none it gives black 640x480 frames. Files of another size are skipped.
    /// </summary>
    internal class Capture
    {
        private readonly List<byte[]> frames = new List<byte[]>();
        private int next;

        public Capture()
        {
            var folder = Environment.GetEnvironmentVariable("FTIR_CAPTURE");
            var files = Directory.Exists(folder ?? "") ? Directory.GetFiles(folder, "*.png") : new string[0];

            foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
            {
                using (var bitmap = new Bitmap(file))
                {
                    int w = bitmap.Width, h = bitmap.Height;
                    this.Format = this.Format ?? new VideoFormat(w, h, 30);
                    var argb = new byte[w * h * 4];
                    var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    Marshal.Copy(data.Scan0, argb, 0, argb.Length);
                    bitmap.UnlockBits(data);

                    if (w == this.Format.Width && h == this.Format.Height)
                    {
                        this.frames.Add(Enumerable.Range(0, w * h).Select(i => (byte)((argb[4 * i] + argb[4 * i + 1] + argb[4 * i + 2]) / 3)).ToArray());
                    }
                }
            }

            if (this.frames.Count == 0)
            {
                this.Format = new VideoFormat(640, 480, 30);
                this.frames.Add(new byte[640 * 480]);
            }
        }

        public VideoFormat Format { get; }

        /// <summary>The next frame, width*height grey bytes, shared: not to be changed.</summary>
        public byte[] Next()
        {
            var frame = this.frames[this.next];
            this.next = (this.next + 1) % this.frames.Count;
            return frame;
        }
    }
}
