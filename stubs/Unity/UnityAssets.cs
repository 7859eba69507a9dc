// Stand-in for Unity's asset and rendering types (AssetBundle, AnimationClip, Animator,
// Light, Camera, GUI), written from the mod's calls. A bundle here is the stand-in's
// own plain text format, checked against its CRC32 (see README). Nothing is rendered:
// GUI draw calls are recorded in GUI.Drawn for the frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    // Lines: "prefab <asset path>", then "node <path> <x> <y> <z> [Rigidbody|WheelCollider|Light=<intensity>]";
    // "clip <asset path> <clip name>", then "pose <path> <x> <y> <z> <euler x> <euler y> <euler z>".
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
        {
            if (binary == null || (crc != 0 && Crc32(binary) != crc))
            {
                return null;
            }
            var bundle = new AssetBundle();
            string[] lines = Encoding.UTF8.GetString(binary).Split('\n');
            if (lines[0].Trim() != "HBKBUNDLE 1")
            {
                return null;
            }
            Object current = null;
            foreach (string[] words in lines.Skip(1).Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(words => words.Length > 0))
            {
                if (words[0] == "prefab")
                {
                    string prefabName = words[1].Substring(words[1].LastIndexOf('/') + 1).Split('.')[0];
                    current = bundle.assets[words[1]] = new GameObject(prefabName).MarkAsAsset();
                }
                else if (words[0] == "clip")
                {
                    current = bundle.assets[words[1]] = new AnimationClip { name = words[2] };
                }
                else if (words[0] == "node" && current is GameObject)
                {
                    AddNode(((GameObject)current).transform, words);
                }
                else if (words[0] == "pose" && current is AnimationClip)
                {
                    ((AnimationClip)current).Poses.Add(Tuple.Create(words[1], Read(words, 2), Read(words, 5)));
                }
                else
                {
                    return null;
                }
            }
            Loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles()
        {
            return Loaded.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            return assets.Keys.Select(key => key.ToLowerInvariant()).ToArray();
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return assets.Values.OfType<T>().ToArray();
        }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            Object asset;
            return assets.TryGetValue(assetName, out asset) ? asset as T : null;
        }

        /// <summary>
        /// The argument is ignored here: in Unity, true also destroys the objects already loaded
        /// from the bundle, but in this stub they stay usable.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            assets.Clear();
            Loaded.Remove(this);
        }

        private static void AddNode(Transform root, string[] words)
        {
            Transform node = root;
            foreach (string part in words[1].Split('/'))
            {
                Transform child = node.Find(part);
                if (child == null)
                {
                    child = new GameObject(part).MarkAsAsset().transform;
                    child.SetParent(node);
                }
                node = child;
            }
            node.localPosition = Read(words, 2);
            foreach (string component in words.Skip(5))
            {
                string[] parts = component.Split('=');
                Component added = node.gameObject.AddComponent(typeof(Object).Assembly.GetType("UnityEngine." + parts[0], true));
                var light = added as Light;
                if (light != null)
                {
                    light.intensity = float.Parse(parts[1], CultureInfo.InvariantCulture);
                }
            }
        }

        private static Vector3 Read(string[] words, int first)
        {
            Func<int, float> at = index => float.Parse(words[first + index], CultureInfo.InvariantCulture);
            return new Vector3(at(0), at(1), at(2));
        }

        internal static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc >> 1) ^ (0xEDB88320 & (0u - (crc & 1)));
                }
            }
            return ~crc;
        }
    }

    public sealed class AnimationClip : Object
    {
        // Stand-in only: the clip sampled onto each object this frame.
        public static readonly Dictionary<GameObject, AnimationClip> Sampled = new Dictionary<GameObject, AnimationClip>();
        internal readonly List<Tuple<string, Vector3, Vector3>> Poses = new List<Tuple<string, Vector3, Vector3>>();

        // A placeholder clip holds one key a node: its local position and rotation.
        public void SampleAnimation(GameObject go, float time)
        {
            Sampled[go] = this;
            foreach (Tuple<string, Vector3, Vector3> pose in Poses)
            {
                Transform node = go.transform.Find(pose.Item1);
                if (node != null)
                {
                    node.SetLocalPositionAndRotation(pose.Item2, Quaternion.Euler(pose.Item3));
                }
            }
        }
    }

    public sealed class Animator : Behaviour
    {
    }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D { name = "white" };
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, while Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class GUI
    {
        // Stand-in only: this frame's draw calls, with the colour each was drawn in.
        public static readonly List<KeyValuePair<Rect, Color>> Drawn = new List<KeyValuePair<Rect, Color>>();

        public static Color color = new Color(1f, 1f, 1f, 1f);

        public static void DrawTexture(Rect position, Texture image)
        {
            Drawn.Add(new KeyValuePair<Rect, Color>(position, color));
        }
    }
}
