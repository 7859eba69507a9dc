// Stand-in for the game's (7 Days to Die) mod API and data services: Log, Mod,
// IModApi, ModManager, ModEvents, GameManager, AssetBundleManager, DataLoader,
// DynamicProperties, FastTags and the config lists read from a mod's Config/ folder.
// Written from the mod's calls; the game itself can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

public static class Log
{
    public static void Out(string message)
    {
        Console.WriteLine("INF " + message);
    }

    public static void Warning(string message)
    {
        Console.WriteLine("WRN " + message);
    }

    public static void Error(string message)
    {
        Console.WriteLine("ERR " + message);
    }
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public sealed class Mod
{
    public string Name { get; internal set; }
    public string Path { get; internal set; }
}

public static class ModManager
{
    private static readonly List<Mod> Mods = new List<Mod>();
    private static readonly List<Assembly> Assemblies = new List<Assembly>();

    // Loads a mod folder as the game does: ModInfo.xml, its DLLs and IModApi.InitMod,
    // then its Config/ entity classes, vehicles and item modifiers.
    public static Mod LoadMod(string folder)
    {
        string path = System.IO.Path.GetFullPath(folder);
        XElement name = XDocument.Load(System.IO.Path.Combine(path, "ModInfo.xml")).Descendants("Name").First();
        var mod = new Mod { Name = name.Attribute("value").Value, Path = path };
        Mods.RemoveAll(loaded => loaded.Name == mod.Name);
        Mods.Add(mod);
        foreach (string file in Directory.GetFiles(path, "*.dll"))
        {
            Assembly assembly = Assembly.LoadFrom(file);
            Assemblies.Add(assembly);
            foreach (Type type in assembly.GetTypes().Where(type => typeof(IModApi).IsAssignableFrom(type) && !type.IsAbstract))
            {
                ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
            }
        }
        EntityClass.Load(ReadConfig(mod, "entityclasses.xml"));
        Vehicle.Load(ReadConfig(mod, "vehicles.xml"));
        ItemClassModifier.Load(ReadConfig(mod, "item_modifiers.xml"));
        return mod;
    }

    public static Mod GetMod(string name)
    {
        return Mods.FirstOrDefault(mod => mod.Name == name);
    }

    internal static Type GetType(string assemblyQualifiedName)
    {
        string[] parts = assemblyQualifiedName.Split(',');
        Assembly assembly = parts.Length > 1 ? Assemblies.FirstOrDefault(loaded => loaded.GetName().Name == parts[1].Trim()) : null;
        return assembly != null ? assembly.GetType(parts[0].Trim(), true) : Type.GetType(assemblyQualifiedName, true);
    }

    private static XDocument ReadConfig(Mod mod, string fileName)
    {
        string file = System.IO.Path.Combine(mod.Path, "Config", fileName);
        return File.Exists(file)
            ? XDocument.Parse(File.ReadAllText(file).Replace("@modfolder:", "@modfolder(" + mod.Name + "):"))
            : new XDocument(new XElement("configs"));
    }
}

public static class ModEvents
{
    public delegate void ModEventHandlerDelegate<T>(ref T data);

    public struct SGameShutdownData
    {
    }

    public static readonly ModEvent<SGameShutdownData> GameShutdown = new ModEvent<SGameShutdownData>();
}

public sealed class ModEvent<T> where T : struct
{
    private readonly List<ModEvents.ModEventHandlerDelegate<T>> handlers = new List<ModEvents.ModEventHandlerDelegate<T>>();

    public void RegisterHandler(ModEvents.ModEventHandlerDelegate<T> handler)
    {
        handlers.Add(handler);
    }

    public void Invoke(ref T data)
    {
        foreach (ModEvents.ModEventHandlerDelegate<T> handler in handlers.ToArray())
        {
            handler(ref data);
        }
    }

    internal void Clear()
    {
        handlers.Clear();
    }
}

public static class GameManager
{
    public static bool IsDedicatedServer;
}

public sealed class AssetBundleManager
{
    // The version every cached bundle of this stand-in is asked for.
    private const int CacheVersion = 1;

    public static readonly AssetBundleManager Instance = new AssetBundleManager();

    public readonly Dictionary<string, AssetBundleRef> dictAssetBundleRefs = new Dictionary<string, AssetBundleRef>();

    public sealed class AssetBundleRef
    {
        public UnityEngine.AssetBundle assetBundle;
        public readonly string url;
        public readonly int version;

        public AssetBundleRef(string url, int version)
        {
            this.url = url;
            this.version = version;
        }
    }

    public T Get<T>(string bundlePath, string assetName) where T : UnityEngine.Object
    {
        AssetBundleRef reference;
        if (!dictAssetBundleRefs.TryGetValue(bundlePath + CacheVersion, out reference) || reference.assetBundle == null)
        {
            Log.Error("AssetBundle not loaded: " + bundlePath);
            return null;
        }
        return reference.assetBundle.LoadAsset<T>(assetName);
    }
}

public static class DataLoader
{
    private const string ModFolderPrefix = "#@modfolder(";

    public struct DataPathIdentifier
    {
        public string BundlePath;
        public string AssetName;
        public bool FromMod;

        public bool IsBundle { get { return BundlePath != null; } }
    }

    // "#@modfolder(Name):path/in/mod.unity3d?asset/name" names an asset in a mod's bundle.
    public static DataPathIdentifier ParseDataPathIdentifier(string path)
    {
        var identifier = new DataPathIdentifier();
        int question = path.IndexOf('?');
        int close = path.IndexOf("):", StringComparison.Ordinal);
        if (question < 0 || !path.StartsWith(ModFolderPrefix, StringComparison.Ordinal) || close < 0)
        {
            return identifier;
        }
        Mod mod = ModManager.GetMod(path.Substring(ModFolderPrefix.Length, close - ModFolderPrefix.Length));
        if (mod != null)
        {
            identifier.BundlePath = Path.Combine(mod.Path, path.Substring(close + 2, question - close - 2));
            identifier.AssetName = path.Substring(question + 1);
            identifier.FromMod = true;
        }
        return identifier;
    }

    public static T LoadAsset<T>(string path) where T : UnityEngine.Object
    {
        DataPathIdentifier identifier = ParseDataPathIdentifier(path);
        return identifier.IsBundle ? AssetBundleManager.Instance.Get<T>(identifier.BundlePath, identifier.AssetName) : null;
    }
}

public sealed class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    public void ParseFloat(string name, ref float value)
    {
        string text;
        float parsed;
        if (Values.TryGetValue(name, out text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
        {
            value = parsed;
        }
    }

    public void ParseInt(string name, ref int value)
    {
        string text;
        int parsed;
        if (Values.TryGetValue(name, out text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
        {
            value = parsed;
        }
    }

    public void ParseBool(string name, ref bool value)
    {
        string text;
        bool parsed;
        if (Values.TryGetValue(name, out text) && bool.TryParse(text, out parsed))
        {
            value = parsed;
        }
    }

    internal static DynamicProperties Read(XElement element)
    {
        var properties = new DynamicProperties();
        foreach (XElement property in element.Elements("property"))
        {
            properties.Values[property.Attribute("name").Value] = property.Attribute("value").Value;
        }
        return properties;
    }
}

public static class TagGroup
{
    public sealed class Global
    {
    }
}

public struct FastTags<TGroup>
{
    private static readonly List<string> Names = new List<string>();
    private ulong bits;

    public static FastTags<TGroup> Parse(string tags)
    {
        var parsed = new FastTags<TGroup>();
        foreach (string tag in tags.Split(',').Select(tag => tag.Trim()).Where(tag => tag.Length > 0))
        {
            if (!Names.Contains(tag))
            {
                Names.Add(tag);
            }
            parsed.bits |= 1UL << Names.IndexOf(tag);
        }
        return parsed;
    }

    public bool Test_AnySet(FastTags<TGroup> other)
    {
        return (bits & other.bits) != 0;
    }

    public static FastTags<TGroup> operator |(FastTags<TGroup> a, FastTags<TGroup> b)
    {
        return new FastTags<TGroup> { bits = a.bits | b.bits };
    }
}

public sealed class EntityClass
{
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();

    public string entityClassName;
    public DynamicProperties Properties;

    public static int FromString(string name)
    {
        return list.First(entry => entry.Value.entityClassName == name).Key;
    }

    internal static void Load(XDocument config)
    {
        foreach (XElement element in config.Descendants("entity_class"))
        {
            string name = element.Attribute("name").Value;
            int id = list.Any(entry => entry.Value.entityClassName == name) ? FromString(name) : list.Count + 1;
            list[id] = new EntityClass { entityClassName = name, Properties = DynamicProperties.Read(element) };
        }
    }
}

// An item modifier (vehicle module) from Config/item_modifiers.xml.
public sealed class ItemClassModifier
{
    public static readonly Dictionary<string, ItemClassModifier> list = new Dictionary<string, ItemClassModifier>();

    public string Name;
    public FastTags<TagGroup.Global> ModifierTags;
    public int DegradationMaxBonus;

    internal static void Load(XDocument config)
    {
        foreach (XElement element in config.Descendants("item_modifier"))
        {
            string name = element.Attribute("name").Value;
            list[name] = new ItemClassModifier
            {
                Name = name,
                ModifierTags = FastTags<TagGroup.Global>.Parse((string)element.Attribute("modifier_tags") ?? string.Empty),
                DegradationMaxBonus = element.Descendants("passive_effect")
                    .Where(effect => (string)effect.Attribute("name") == "DegradationMax" && (string)effect.Attribute("operation") == "base_add")
                    .Sum(effect => int.Parse(effect.Attribute("value").Value, CultureInfo.InvariantCulture))
            };
        }
    }
}
