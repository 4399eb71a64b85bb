// Stand-in for the Unity engine's AssetBundle (see README.md): reads a placeholder bundle, a text file naming its blank
// assets (GameObject with parts and engine components, a BoxCollider with its centre and size as x,y,z after it, Sprite,
// AudioClip with a length); LoadAsset gives them by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        public const string Header = "#placeholder-assetbundle";

        private sealed class Entry
        {
            public string Type, Name;
            public string[] Args = Array.Empty<string>();
            public readonly List<(string path, string[] components)> Parts = new();
            public Object Asset;
        }

        private readonly List<Entry> m_entries = new();
        private readonly string m_path;
        private Material m_blankMaterial;

        private AssetBundle(string path)
        {
            m_path = path;
            m_name = Path.GetFileName(path);
        }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);

        /// <summary>
        /// The crc and offset arguments are ignored in this stub, so no checksum is verified and
        /// the file is always read from its start, unlike Unity, which rejects a bundle whose CRC
        /// does not match and starts reading at the offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Console.Error.WriteLine($"Unable to open archive file: {path}");
                return null;
            }
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Unable to read archive file: {path}: {e.Message}");
                return null;
            }
            if (lines.Length == 0 || lines[0].Trim() != Header)
            {
                Console.Error.WriteLine($"Unable to read header from archive file: {path}");
                return null;
            }
            // Each call makes a new bundle, even for a file that is already loaded, whereas Unity
            // logs an error and returns null when the same bundle is loaded a second time.
            var bundle = new AssetBundle(path);
            Entry current = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd();
                string trimmed = line.TrimStart();
                if (trimmed.Length == 0 || trimmed[0] == '#') continue;
                string[] words = trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (char.IsWhiteSpace(line[0]))
                {
                    if (current == null || current.Type != "GameObject")
                    {
                        Console.Error.WriteLine($"{path}:{i + 1}: a part line outside a GameObject is ignored");
                        continue;
                    }
                    current.Parts.Add((words[0], words[1..]));
                    continue;
                }
                if (words.Length < 2 || (words[0] != "GameObject" && words[0] != "Sprite" && words[0] != "AudioClip"))
                {
                    Console.Error.WriteLine($"{path}:{i + 1}: not an asset line: {line}");
                    current = null;
                    continue;
                }
                current = new Entry { Type = words[0], Name = words[1], Args = words[2..] };
                bundle.m_entries.Add(current);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (type == null) throw new ArgumentNullException(nameof(type));
            foreach (Entry e in m_entries)
            {
                if (!string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                Object asset = Build(e);
                if (asset == null) continue;
                if (type.IsInstanceOfType(asset)) return asset;
                // A GameObject's components and a sprite's texture are assets of the bundle too.
                if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) { Component c = go.GetComponent(type); if (c) return c; }
                if (asset is Sprite sp && type.IsInstanceOfType(sp.texture)) return sp.texture;
            }
            return null;
        }

        // Each asset is made once, on first load.
        private Object Build(Entry e)
        {
            if (e.Asset) return e.Asset;
            try
            {
                switch (e.Type)
                {
                    case "GameObject": e.Asset = BuildGameObject(e); break;
                    case "Sprite": e.Asset = BuildSprite(e); break;
                    case "AudioClip": e.Asset = BuildClip(e); break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{m_path}: cannot make {e.Type} {e.Name}: {ex.Message}");
                e.Asset = null;
            }
            return e.Asset;
        }

        private static float Number(string[] args, int i, float fallback) =>
            args.Length > i && float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

        private Object BuildClip(Entry e)
        {
            float seconds = Number(e.Args, 0, 1f);
            int channels = Math.Max(1, (int)Number(e.Args, 1, 1f));
            int frequency = Math.Max(1, (int)Number(e.Args, 2, 44100f));
            int samples = Math.Max(1, (int)Math.Round(seconds * frequency));
            return AudioClip.Create(e.Name, samples, channels, frequency, false);
        }

        private Object BuildSprite(Entry e)
        {
            int w = Math.Max(1, (int)Number(e.Args, 0, 64f));
            int h = Math.Max(1, (int)Number(e.Args, 1, w));
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = e.Name };
            var white = new Color[w * h];
            Array.Fill(white, Color.white);
            tex.SetPixels(white);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = e.Name;
            return sprite;
        }

        private Object BuildGameObject(Entry e)
        {
            var root = new GameObject(e.Name);
            var nodes = new List<(GameObject go, string[] components)>();
            foreach (var (path, components) in e.Parts)
                nodes.Add((path == "." ? root : Child(root.transform, path), components));
            // An asset, like a prefab: it never wakes, and Instantiate makes live copies.
            MarkAsPrefab(root);
            foreach (var (go, components) in nodes)
                for (int i = 0; i < components.Length; i++)
                {
                    if (components[i] == "BoxCollider" && i + 2 < components.Length
                        && TryVector(components[i + 1], out Vector3 center) && TryVector(components[i + 2], out Vector3 size))
                    {
                        BoxCollider box = go.AddComponent<BoxCollider>();
                        box.center = center;
                        box.size = size;
                        i += 2;
                        continue;
                    }
                    AddPart(go, components[i]);
                }
            return root;
        }

        private static bool TryVector(string text, out Vector3 v)
        {
            string[] xyz = text.Split(',');
            v = default;
            if (xyz.Length != 3) return false;
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(xyz[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
                v[i] = f;
            }
            return true;
        }

        private static GameObject Child(Transform root, string path)
        {
            Transform at = root;
            foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                Transform next = null;
                for (int i = 0; i < at.childCount; i++)
                    if (at.GetChild(i).name == part) { next = at.GetChild(i); break; }
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(at, false);
                }
                at = next;
            }
            return at.gameObject;
        }

        private void AddPart(GameObject go, string component)
        {
            Type t = typeof(AssetBundle).Assembly.GetType("UnityEngine." + component);
            if (t == null || !typeof(Component).IsAssignableFrom(t) || t.IsAbstract)
            {
                Console.Error.WriteLine($"{m_path}: unknown component {component} on {go.name}");
                return;
            }
            if (t == typeof(MeshRenderer))
            {
                if (go.GetComponent<MeshFilter>() == null) go.AddComponent<MeshFilter>();
                var mr = go.GetComponent<MeshRenderer>() ?? go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = BlankMaterial();
                return;
            }
            if (go.GetComponent(t) == null) go.AddComponent(t);
        }

        // One plain white material shared by the bundle's renderers.
        private Material BlankMaterial()
        {
            if (m_blankMaterial) return m_blankMaterial;
            m_blankMaterial = new Material(Shader.Find("Standard")) { name = "Blank" };
            m_blankMaterial.SetColor("_Color", Color.white);
            m_blankMaterial.SetFloat("_Glossiness", 0.5f);
            return m_blankMaterial;
        }
    }
}
