// Stand-in for UnityEngine's AssetBundle (the real engine and the game's bundle cannot be had here). The
// placeholder bundle is UTF-8 text listing one asset per line as "<name> <Type>"; loading an asset gives a
// blank object of that type: a shader, a 64x64 texture, 1 s of mono silence, or a cube prefab.
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, Type> Kinds = new Dictionary<string, Type>
        {
            { "Shader", typeof(Shader) }, { "GameObject", typeof(GameObject) }, { "Texture2D", typeof(Texture2D) }, { "AudioClip", typeof(AudioClip) },
        };

        readonly List<(string name, Type type)> _entries = new List<(string, Type)>();
        readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();

        AssetBundle()
        {
        }

        public static AssetBundle LoadFromMemory(Il2CppStructArray<byte> binary)
        {
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(binary.Items);
            }
            catch (ArgumentException)
            {
                return null;
            }
            // Each call builds a new bundle, even for the same bytes, while Unity refuses a second
            // load of a bundle that is still loaded and gives null.
            var bundle = new AssetBundle();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || !Kinds.TryGetValue(parts[1], out var type)) return null;
                bundle._entries.Add((parts[0], type));
            }
            return bundle._entries.Count > 0 ? bundle : null;
        }

        public Object LoadAsset(string name, Il2CppSystem.Type type)
        {
            foreach (var (entry, kind) in _entries)
            {
                if (!string.Equals(entry, name, StringComparison.OrdinalIgnoreCase) || !type.Managed.IsAssignableFrom(kind)) continue;
                if (_loaded.TryGetValue((entry, kind), out var asset) && asset != null) return asset;
                return _loaded[(entry, kind)] = Create(entry, kind);
            }
            return null;
        }

        static Object Create(string name, Type kind)
        {
            if (kind == typeof(Shader)) return new Shader(name);
            if (kind == typeof(Texture2D)) return new Texture2D(64, 64) { name = name };
            if (kind == typeof(AudioClip)) return AudioClip.Create(name, 44100, 1, 44100, false);
            var prefab = new GameObject(name);
            prefab.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
            prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            prefab.MakeAsset();
            return prefab;
        }
    }
}
