// A stand-in for XNA Framework 3.1: ContentManager finds assets by name (case ignored, as on
// Windows) under RootDirectory and makes stand-in objects from them; no .xnb files are read.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentLoadException : Exception
    {
        public ContentLoadException() { }
        public ContentLoadException(string message) : base(message) { }
        public ContentLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ContentManager : IDisposable
    {
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Asset name (path under RootDirectory without extension, backslashes) to file; listed once.
        private Dictionary<string, string> files;
        private string rootDirectory = "";

        public ContentManager(IServiceProvider serviceProvider) : this(serviceProvider, "")
        {
        }

        public ContentManager(IServiceProvider serviceProvider, string rootDirectory)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");
            ServiceProvider = serviceProvider;
            RootDirectory = rootDirectory;
        }

        public IServiceProvider ServiceProvider { get; private set; }

        /// <summary>Relative to the program's folder (AppDomain.CurrentDomain.BaseDirectory).</summary>
        public string RootDirectory
        {
            get { return rootDirectory; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                lock (loaded)
                {
                    if (loaded.Count > 0)
                        throw new InvalidOperationException("RootDirectory cannot change after content has been loaded.");
                    rootDirectory = value;
                    files = null;
                }
            }
        }

        /// <summary>Loads an asset once; later calls with the same name give the same instance.</summary>
        public virtual T Load<T>(string assetName)
        {
            if (string.IsNullOrEmpty(assetName))
                throw new ArgumentNullException("assetName");
            string name = Normalize(assetName);
            lock (loaded)
            {
                object asset;
                if (!loaded.TryGetValue(name, out asset))
                {
                    asset = Create(typeof(T), assetName, FindFile(name, assetName));
                    loaded.Add(name, asset);
                }
                if (!(asset is T))
                    throw new ContentLoadException("Asset \"" + assetName + "\" was loaded as " + asset.GetType().Name + ", not " + typeof(T).Name + ".");
                return (T)asset;
            }
        }

        public virtual void Unload()
        {
            lock (loaded)
            {
                foreach (object asset in loaded.Values)
                {
                    IDisposable disposable = asset as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
                loaded.Clear();
            }
        }

        public void Dispose()
        {
            Unload();
        }

        // Backslash as separator, no leading or doubled separators.
        private static string Normalize(string assetName)
        {
            string[] parts = assetName.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join("\\", parts);
        }

        private string FindFile(string name, string assetName)
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                rootDirectory.Replace('\\', Path.DirectorySeparatorChar));
            // The folder is listed only on the first lookup after RootDirectory is set, so files
            // added later are not found; XNA opens the asset's .xnb file on each new Load.
            if (files == null)
            {
                files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists(root))
                {
                    root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    List<string> found = new List<string>(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
                    // Sorted so that when two files share a name without extension, such as a.png
                    // and a.txt, the one first in ordinal order (a.png) wins; XNA only looks for
                    // the name with .xnb.
                    found.Sort(StringComparer.Ordinal);
                    foreach (string file in found)
                    {
                        string relative = file.Substring(root.Length);
                        string withoutExtension = Path.Combine(Path.GetDirectoryName(relative), Path.GetFileNameWithoutExtension(relative));
                        string key = Normalize(withoutExtension.Replace(Path.DirectorySeparatorChar, '\\'));
                        if (!files.ContainsKey(key))
                            files.Add(key, file);
                    }
                }
            }
            string path;
            if (files.TryGetValue(name, out path))
                return path;
            throw new ContentLoadException("Asset \"" + assetName + "\" was not found under " + root + ".");
        }

        private object Create(Type type, string assetName, string file)
        {
            // Types are matched by assignability, so Load<object> makes a Texture2D; only these
            // four asset types can be made, while XNA reads whatever type the .xnb names.
            if (type.IsAssignableFrom(typeof(Texture2D)))
            {
                int width, height;
                ReadPngSize(file, assetName, out width, out height);
                return new Texture2D(GetDevice(), width, height);
            }
            if (type.IsAssignableFrom(typeof(Effect)))
                return new Effect(GetDevice());
            if (type.IsAssignableFrom(typeof(SoundEffect)))
                return new SoundEffect();
            if (type.IsAssignableFrom(typeof(Song)))
                return new Song();
            throw new ContentLoadException("Asset \"" + assetName + "\": this stand-in cannot load " + type.Name + ".");
        }

        /// <summary>
        /// The texture gets only its size, read big-endian from the PNG header at bytes 16-23; no
        /// pixels are read.
        /// </summary>
        private static void ReadPngSize(string file, string assetName, out int width, out int height)
        {
            byte[] header = new byte[24];
            int read = 0;
            using (FileStream stream = File.OpenRead(file))
            {
                int n;
                while (read < header.Length && (n = stream.Read(header, read, header.Length - read)) > 0)
                    read += n;
            }
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            bool png = read == header.Length;
            for (int i = 0; png && i < signature.Length; i++)
                png = header[i] == signature[i];
            if (!png)
                throw new ContentLoadException("Asset \"" + assetName + "\" (" + file + ") is not a PNG image.");
            width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
        }

        private GraphicsDevice GetDevice()
        {
            IGraphicsDeviceService service = (IGraphicsDeviceService)ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            if (service == null || service.GraphicsDevice == null)
                throw new InvalidOperationException("No graphics device service is registered, or it has no device.");
            return service.GraphicsDevice;
        }
    }

    /// <summary>Reads content data; the project's readers call these members.</summary>
    public sealed class ContentReader : BinaryReader
    {
        internal ContentReader(Stream input) : base(input)
        {
        }

        public Vector2 ReadVector2()
        {
            float x = ReadSingle();
            return new Vector2(x, ReadSingle());
        }

        public Vector3 ReadVector3()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            return new Vector3(x, y, ReadSingle());
        }

        public Matrix ReadMatrix()
        {
            float[] m = new float[16];
            for (int i = 0; i < m.Length; i++)
                m[i] = ReadSingle();
            return new Matrix(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7],
                              m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }

        /// <summary>Reads a T with the ContentTypeReader&lt;T&gt; found in T's assembly.</summary>
        public T ReadObject<T>()
        {
            // Scans T's assembly for the first non-abstract ContentTypeReader<T> and makes a new
            // one each call, passing default(T) as the existing instance; XNA instead picks the
            // reader named in the .xnb's type-reader list.
            foreach (Type type in typeof(T).Assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(ContentTypeReader<T>).IsAssignableFrom(type))
                    return ((ContentTypeReader<T>)Activator.CreateInstance(type)).Read(this, default(T));
            }
            throw new ContentLoadException("No ContentTypeReader for " + typeof(T).Name + ".");
        }
    }

    public abstract class ContentTypeReader<T>
    {
        protected ContentTypeReader()
        {
        }

        protected internal abstract T Read(ContentReader input, T existingInstance);
    }
}
