// Stand-in for Unity's asset loading (AssetBundle, Addressables) and networking (UnityEngine.Networking).
// The bundle is a folder. Each asset is a file under it, named by its lower-cased path:
// .png is a Texture2D (its size read from the header), .mat a Material named by the file's text, .controller a
// RuntimeAnimatorController, .prefab a GameObject, anything else a TextAsset.
// A .prefab is plain text, one GameObject per line, indented two spaces per level under its parent:
//   <name> [<x> <y> <z>] [renderer <material path>]
// the three numbers are its local position; "renderer" adds a SkinnedMeshRenderer wearing the
// material at that path in the bundle. Lines starting with # are comments.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly string root;
        readonly Dictionary<string, Object> loaded = new();

        AssetBundle(string root) { this.root = root; name = Path.GetFileName(root); }

        public static AssetBundle LoadFromFile(string path) => Directory.Exists(path) ? new AssetBundle(path) : null;

        /// <summary>The same object for the same name; null when the file is missing.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!loaded.TryGetValue(name, out var asset))
            {
                string file = Path.Combine(root, name);
                loaded[name] = asset = File.Exists(file) ? Read(file) : null;
                if (asset && string.IsNullOrEmpty(asset.name)) asset.name = Path.GetFileNameWithoutExtension(file);
            }
            return asset as T;
        }

        Object Read(string file)
        {
            switch (Path.GetExtension(file))
            {
                case ".png":
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    t.LoadImage(File.ReadAllBytes(file));
                    return t;
                case ".mat": return new Material { name = File.ReadAllText(file).Trim() };
                case ".controller": return new RuntimeAnimatorController();
                case ".prefab": return Scene.Assets(() => Prefab(file));
                default: return new TextAsset { text = File.ReadAllText(file) };
            }
        }

        GameObject Prefab(string file)
        {
            var open = new List<(int depth, Transform t)>();
            GameObject root = null;
            foreach (var line in File.ReadAllLines(file))
            {
                var w = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                int depth = (line.Length - line.TrimStart().Length) / 2;
                var go = new GameObject(w[0]);
                int i = 1;
                if (w.Length >= 4 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
                {
                    go.transform.localPosition = new Vector3(x, float.Parse(w[2], CultureInfo.InvariantCulture), float.Parse(w[3], CultureInfo.InvariantCulture));
                    i = 4;
                }
                if (i + 1 < w.Length && w[i] == "renderer")
                    go.AddComponent<SkinnedMeshRenderer>().sharedMaterial = LoadAsset<Material>(w[i + 1]);
                while (open.Count > 0 && open[open.Count - 1].depth >= depth) open.RemoveAt(open.Count - 1);
                if (open.Count > 0) go.transform.SetParent(open[open.Count - 1].t, false);
                else root = go;
                open.Add((depth, go.transform));
            }
            return root;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>Gives the game's own prefabs by key.</summary>
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new(RoR2.GameContent.Load(key as string) as T);
    }

    public readonly struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) => this.result = result;
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>This host is the server.</summary>
        public static bool active { get; set; } = true;
    }

    public class NetworkWriter
    {
        readonly List<byte> bytes = new();
        public void Write(byte value) => bytes.Add(value);
        public byte[] ToArray() => bytes.ToArray();
    }

    public class NetworkReader
    {
        readonly byte[] bytes;
        int read;
        public NetworkReader(byte[] bytes) => this.bytes = bytes;
        public byte ReadByte() => bytes[read++];
    }
}
