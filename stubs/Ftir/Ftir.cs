// Replacement for the FTIR input library (Equis.Xna.Input) that the demos use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Equis.Xna.Input
{
    /// <summary>Finds touches as bright blobs in camera frames and queues them as events.</summary>
    public class Ftir
    {
        // Fixed defaults: box blur radius, and threshold taken off the blurred image.
        private const int Smoothing = 4, Threshold = 5;
        private static readonly double[] Identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        private readonly Capture capture = new Capture();
        private readonly List<FtirEvent> queue = new List<FtirEvent>();
        // Row-major 3x3 calibration and latest frames, each replaced whole, never changed in place.
        private volatile double[] map = Ftir.Identity;
        private volatile byte[] input, filtered;
        private volatile bool running;
        private Thread thread;
        private List<Blob> blobs = new List<Blob>();
        private int frames, nextId = 1;

        // Ending the thread first spares Mono a crash when it tears down live threads at exit or unload.
        private Ftir()
        {
            EventHandler stop = (sender, e) => this.Stop();
            AppDomain.CurrentDomain.ProcessExit += stop;
            AppDomain.CurrentDomain.DomainUnload += stop;
        }

        /// <summary>Opens a camera; null is the default one, and any name gives the same.</summary>
        public static Ftir FromCapture(string device) { return new Ftir(); }

        public VideoFormat Format { get { return this.capture.Format; } }

        /// <summary>Frames processed in the last second.</summary>
        public double RealFramesPerSecond { get; private set; }

        public void Start()
        {
            if (this.thread == null)
            {
                this.running = true;
                this.thread = new Thread(this.Run) { IsBackground = true };
                this.thread.Start();
            }
        }

        public void Stop()
        {
            this.running = false;
            this.thread?.Join();
            this.thread = null;
        }

        /// <summary>Takes the events queued since the last call, keeping those of minimumMass or more.</summary>
        public List<FtirEvent> PollEvents(int minimumMass)
        {
            lock (this.queue)
            {
                var events = this.queue.Where(e => e.Mass >= minimumMass).ToList();
                this.queue.Clear();
                return events;
            }
        }

        /// <summary>
        /// Lays a projective fit of reported onto desired over the calibration in force; nulls reset
        /// it, and under 4 pairs or a singular fit leave it.
        /// </summary>
        public void Calibrate(Vector2[] desired, Vector2[] reported)
        {
            var reset = desired == null || reported == null;
            var fit = reset ? Ftir.Identity : Ftir.Fit(desired, reported);

            lock (this.queue)
            {
                var old = reset ? Ftir.Identity : this.map;
                var total = new double[9];

                // total = fit x old, as 3x3 matrices.
                for (var i = 0; i < 27 && fit != null; i++)
                {
                    total[i % 9] += fit[i % 9 / 3 * 3 + i / 9] * old[i / 9 * 3 + i % 3];
                }

                this.map = fit == null ? old : total.Select(v => v / total[8]).ToArray();
            }
        }

        public void PreviewInput(Texture2D texture) { this.Preview(this.input, texture); }

        public void PreviewFiltered(Texture2D texture) { this.Preview(this.filtered, texture); }

        private void Preview(byte[] grey, Texture2D texture)
        {
            int w = this.Format.Width, rw = Math.Min(w, texture.Width), rh = Math.Min(this.Format.Height, texture.Height);

            if (grey == null)
            {
                return;
            }

            var data = new Color[rw * rh];

            for (var i = 0; i < data.Length; i++)
            {
                var g = grey[i / rw * w + i % rw];
                data[i] = new Color(g, g, g);
            }

            texture.SetData<Color>(0, new Rectangle(0, 0, rw, rh), data, 0, data.Length);
        }

        /// <summary>
        /// Least squares h (h8 = 1) of u = (h0 x + h1 y + h2) / (h6 x + h7 y + 1), v likewise with
        /// h3..h5, by normal equations and Gauss-Jordan elimination; null if singular.
        /// </summary>
        private static double[] Fit(Vector2[] to, Vector2[] from)
        {
            var n = Math.Min(to.Length, from.Length);
            var a = new double[8, 9];

            for (var p = 0; p < 2 * n; p++)
            {
                double x = from[p / 2].X, y = from[p / 2].Y, t = p % 2 == 0 ? to[p / 2].X : to[p / 2].Y;
                var row = p % 2 == 0 ? new[] { x, y, 1, 0, 0, 0, -x * t, -y * t, t } : new[] { 0, 0, 0, x, y, 1, -x * t, -y * t, t };

                for (var i = 0; i < 72; i++)
                {
                    a[i / 9, i % 9] += row[i / 9] * row[i % 9];
                }
            }

            // The normal matrix is symmetric positive semi-definite, so no pivoting is needed.
            for (var c = 0; c < 8; c++)
            {
                if (n < 4 || Math.Abs(a[c, c]) < 1e-12)
                {
                    return null;
                }

                for (var r = 0; r < 8; r++)
                {
                    var f = r == c ? 0 : a[r, c] / a[c, c];

                    for (var j = c; j < 9; j++)
                    {
                        a[r, j] -= f * a[c, j];
                    }
                }
            }

            return Enumerable.Range(0, 9).Select(i => i == 8 ? 1 : a[i, 8] / a[i, i]).ToArray();
        }

        private void Run()
        {
            var clock = Stopwatch.StartNew();
            var times = new Queue<double>();
            var due = 0.0;

            while (this.running)
            {
                this.Process(this.capture.Next());
                var now = clock.Elapsed.TotalMilliseconds;
                times.Enqueue(now);

                while (times.Peek() <= now - 1000)
                {
                    times.Dequeue();
                }

                this.RealFramesPerSecond = times.Count;
                due = Math.Max(due + 1000 / this.Format.FramesPerSecond, now);
                Thread.Sleep((int)Math.Max(0, due - clock.Elapsed.TotalMilliseconds));
            }
        }

        private void Process(byte[] frame)
        {
            int w = this.Format.Width, h = this.Format.Height, n = w * h;
            var v = frame.Select(b => (int)b).ToArray();
            var t = new int[n];

            // Separable box blur: rows into t, then columns back into v.
            for (var y = 0; y < h; y++)
            {
                Ftir.Box(v, t, y * w, w, 1);
            }

            for (var x = 0; x < w; x++)
            {
                Ftir.Box(t, v, x, h, w);
            }

            // The filtered image is max(0, blurred - threshold).
            var f = v.Select(b => (byte)Math.Max(0, b - Ftir.Threshold)).ToArray();
            var found = new List<Blob>();
            var seen = new bool[n];

            for (var s = 0; s < n; s++)
            {
                if (f[s] == 0 || seen[s])
                {
                    continue;
                }

                double m = 0, sx = 0, sy = 0;
                var stack = new Stack<int>(new[] { s });
                seen[s] = true;

                // Iterative 4-connected flood fill; a pixel is marked as it is pushed.
                while (stack.Count > 0)
                {
                    var p = stack.Pop();
                    m += f[p];
                    sx += f[p] * (p % w);
                    sy += f[p] * (p / w);

                    // Neighbours left, right (same row only), up and down.
                    for (var k = 0; k < 4; k++)
                    {
                        var q = p + (k < 2 ? 2 * k - 1 : (2 * k - 5) * w);

                        if (q >= 0 && q < n && (k > 1 || q / w == p / w) && f[q] != 0 && !seen[q])
                        {
                            seen[q] = true;
                            stack.Push(q);
                        }
                    }
                }

                found.Add(new Blob { X = (sx / m + 0.5) / w, Y = (sy / m + 0.5) / h, Mass = (float)m });
            }

            this.input = frame;
            this.filtered = f;
            this.Track(found);
        }

        /// <summary>Box average of radius Smoothing over n values step apart, cut at the ends.</summary>
        private static void Box(int[] src, int[] dst, int start, int n, int step)
        {
            int sum = 0, lo = 0, hi = -1;

            for (var i = 0; i < n; i++)
            {
                while (hi < Math.Min(n - 1, i + Ftir.Smoothing))
                {
                    sum += src[start + ++hi * step];
                }

                while (lo < i - Ftir.Smoothing)
                {
                    sum -= src[start + lo++ * step];
                }

                dst[start + i * step] = sum / (hi - lo + 1);
            }
        }

        /// <summary>Pairs new blobs with old ones, nearest first, and queues presses, moves and releases.</summary>
        private void Track(List<Blob> found)
        {
            var old = this.blobs;
            var frame = ++this.frames;
            var events = new List<FtirEvent>();
            var pairs = from a in found
                        from b in old
                        orderby (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)
                        select new { New = a, Old = b };

            foreach (var pair in pairs.Where(p => p.New.Id == 0 && !p.Old.Matched))
            {
                pair.New.Id = pair.Old.Id;
                pair.New.Since = pair.Old.Since;
                pair.Old.Matched = true;
            }

            foreach (var b in found)
            {
                var press = b.Id == 0;
                b.Id = press ? this.nextId++ : b.Id;
                b.Since = press ? frame : b.Since;
                events.Add(new FtirEvent(b.Id, this.Map(b), b.Mass, press, false, b.Since, frame));
            }

            foreach (var b in old.Where(b => !b.Matched))
            {
                events.Add(new FtirEvent(b.Id, this.Map(b), b.Mass, false, true, b.Since, frame));
            }

            this.blobs = found;

            lock (this.queue)
            {
                this.queue.AddRange(events);
            }
        }

        private Vector2 Map(Blob b)
        {
            var m = this.map;
            var d = m[6] * b.X + m[7] * b.Y + m[8];
            return new Vector2((float)((m[0] * b.X + m[1] * b.Y + m[2]) / d), (float)((m[3] * b.X + m[4] * b.Y + m[5]) / d));
        }

        private class Blob
        {
            public double X, Y;
            public float Mass;
            public int Id, Since;
            public bool Matched;
        }
    }
}
