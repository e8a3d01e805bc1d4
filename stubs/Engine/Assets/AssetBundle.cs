// Stand-in for the Unity engine (UnityEngine): asset bundles in the stand-in's placeholder format (a text file listing asset paths, one per line).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        string[] m_Names;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            string[] names;
            try
            {
                names = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            }
            catch (IOException) { return null; }
            return new AssetBundle { m_Names = names, name = Path.GetFileName(path) };
        }

        public string[] GetAllAssetNames() => (string[])m_Names.Clone();

        public bool Contains(string name) => Find(name) is not null;

        string Find(string name) =>
            m_Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
            ?? m_Names.FirstOrDefault(n => string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase));

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            string path = Find(name);
            if (path is null || type != typeof(GameObject) && type != typeof(Object)) return null;
            // Any name that matches gives a fresh empty GameObject named after the file, and any
            // other requested type gives null; Unity returns the asset stored in the bundle.
            var go = new GameObject(Path.GetFileNameWithoutExtension(path));
            go.m_Scene = default;
            return go;
        }
    }
}
