// Stand-in for XNA 3.1's content pipeline: loads .png textures and Wavefront .obj models from beside the program.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    /// <summary>
    /// Loads assets from plain .png and .obj files beside the program, not from compiled .xnb files
    /// as XNA's ContentManager does, and caches each asset by its full path so a second Load of the
    /// same name returns the same object.
    /// </summary>
    public class ContentManager
    {
        private readonly IServiceProvider services;
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        public ContentManager(IServiceProvider serviceProvider) : this(serviceProvider, "") { }

        public ContentManager(IServiceProvider serviceProvider, string rootDirectory)
        {
            this.services = serviceProvider;
            this.RootDirectory = rootDirectory;
        }

        public string RootDirectory { get; set; }

        /// <summary>Loads an asset once: a Texture2D from asset.png, a Model from asset.obj.</summary>
        public T Load<T>(string assetName)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.RootDirectory, assetName.Replace('\\', '/'));
            object asset;
            if (!this.loaded.TryGetValue(path, out asset))
            {
                if (typeof(T) == typeof(Model))
                {
                    var device = ((IGraphicsDeviceService)this.services.GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;
                    asset = LoadModel(path + ".obj", device);
                }
                else
                {
                    using (var image = Image.FromFile(path + ".png"))
                    {
                        asset = new Texture2D(new Bitmap(image));
                    }
                }

                this.loaded[path] = asset;
            }

            return (T)asset;
        }

        /// <summary>
        /// Only forgets the cached assets; XNA's Unload also disposes them.
        /// </summary>
        public void Unload() { this.loaded.Clear(); }

        /// <summary>Reads the vertices (v) and faces (f, as fans of triangles) of a one-mesh model.</summary>
        private static Model LoadModel(string path, GraphicsDevice device)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 3 && parts[0] == "v")
                {
                    var v = parts.Skip(1).Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                    vertices.Add(new Vector3(v[0], v[1], v[2]));
                }
                else if (parts.Length > 3 && parts[0] == "f")
                {
                    var face = parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture) - 1).ToArray();
                    for (var i = 2; i < face.Length; i++)
                    {
                        triangles.AddRange(new[] { face[0], face[i - 1], face[i] });
                    }
                }
            }

            return new Model(new ModelMesh(vertices.ToArray(), triangles.ToArray(), new BasicEffect(device, null)));
        }
    }
}
