/*
 * Loads the mod's protected asset bundles when the mod starts and places the main one in the
 * game's bundle cache. InitMod sets up the main bundle first and then the rider animation assets,
 * which ask for the rider container and so depend on the main setup having finished. Each
 * container file is read whole, passed to the external asset core for a bundle payload and
 * checksum, and loaded from memory. The main bundle is checked for its prefab and added to
 * AssetBundleManager's dictionary under the resolved virtual path plus "1". Static fields keep the
 * bundle and key until a game-shutdown handler removes the cache entry and unloads everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HoverBikeMod
{
    internal static class HoverBikeDiagnostics
    {
        /// <summary>
        /// Readonly and false, so Trace writes nothing; only direct Log calls produce output.
        /// </summary>
        internal static readonly bool Enabled = false;

        public static void Trace(string message)
        {
            if (!Enabled)
            {
                return;
            }
            Log.Out(message);
        }
    }

    public sealed class HoverBikeModApi : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            // Main setup must run first: LoadRiderBundle throws until it sets the initialized
            // flag, and the rider setup turns that into a logged warning. If main setup throws,
            // InitMod stops before the rider setup runs.
            HoverBikeProtectedAssets.Initialize(_modInstance);
            HoverBikeRiderAnimationAssets.Initialize(_modInstance);
            Log.Out("[HBK] Nightwake-9 Hoverbike 1.0.3 loaded; compiled reference: V3.2.0 b10.");
        }
    }

    internal static class HoverBikeProtectedAssets
    {
        private const string MainVirtualFileName = "hoverbike.unity3d";
        private const string MainContainerFileName = "hoverbike.cabp";
        private const string RiderContainerFileName = "hoverbike_rider.cabp";
        private const string MainAssetName = "assets/hoverbike/prefabs/hoverbikep.prefab";
        private static readonly byte[] ExternalKeyShare = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        private static AssetBundle mainBundle;
        private static string mainBundleKey;
        private static bool initialized;

        /// <summary>
        /// Every failure here throws rather than logs. After a successful run, a second call
        /// returns at once.
        /// </summary>
        public static void Initialize(Mod mod)
        {
            if (initialized)
            {
                return;
            }

            if (mod == null || string.IsNullOrEmpty(mod.Path) || string.IsNullOrEmpty(mod.Name))
            {
                throw new InvalidDataException("HoverBike mod identity is unavailable during protected asset initialization.");
            }

            string virtualBundlePath = ResolveMainBundlePath(mod);
            // The key is the virtual path with "1" appended, paired with the AssetBundleRef built
            // below from the same path and 1. ShutdownMainBundle removes the entry by this exact
            // key.
            string bundleKey = virtualBundlePath + "1";
            AssetBundle protectedBundle = LoadContainerBundle(Path.Combine(mod.Path, "Resources", MainContainerFileName), "main");
            try
            {
                if (!ContainsAssetName(protectedBundle, MainAssetName))
                {
                    throw new InvalidDataException("Protected main AssetBundle does not contain the Nightwake-9 prefab.");
                }
                // The bundle goes straight into the game's cache under the key for the virtual
                // hoverbike.unity3d path, which this code never opens from disk.
                Dictionary<string, AssetBundleManager.AssetBundleRef> refs = AssetBundleManager.Instance.dictAssetBundleRefs;
                // An existing entry is not overwritten. The throw leaves the local set, so the
                // finally block unloads the bundle that was just loaded.
                if (refs.ContainsKey(bundleKey))
                {
                    throw new InvalidDataException("Nightwake-9 AssetBundle cache key was already registered before initialization.");
                }

                var cacheOwnedReference = new AssetBundleManager.AssetBundleRef(virtualBundlePath, 1)
                {
                    assetBundle = protectedBundle
                };
                refs.Add(bundleKey, cacheOwnedReference);
                mainBundle = protectedBundle;
                mainBundleKey = bundleKey;
                initialized = true;
                // Nulling the local passes ownership to the static fields and the cache entry, so
                // the finally block leaves the registered bundle loaded. Any exception before this
                // line still unloads it.
                protectedBundle = null;

                ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
                Log.Out("[HBK Assets 1.0.2] Protected main AssetBundle authenticated and registered; bytes=" + new FileInfo(Path.Combine(mod.Path, "Resources", MainContainerFileName)).Length + ".");
            }
            finally
            {
                if (protectedBundle != null)
                {
                    protectedBundle.Unload(true);
                }
            }
        }

        /// <summary>
        /// The caller owns the returned bundle and must unload it;
        /// HoverBikeRiderAnimationAssets.Shutdown does this.
        /// </summary>
        public static AssetBundle LoadRiderBundle(string modPath)
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Protected main AssetBundle is not initialized.");
            }
            return LoadContainerBundle(Path.Combine(modPath, "Resources", RiderContainerFileName), "rider");
        }

        /// <summary>
        /// The payload is loaded with the checksum returned by the asset core, so Unity checks it
        /// against that value. Asset-core failures are rethrown as InvalidDataException naming the
        /// role; other exceptions pass through unchanged.
        /// </summary>
        private static AssetBundle LoadContainerBundle(string path, string role)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Protected " + role + " AssetBundle container is missing.", path);
            }

            byte[] container = null;
            byte[] payload = null;
            try
            {
                container = File.ReadAllBytes(path);
                uint crc;
                payload = HoverBikeAssetCore.ProtectedAssetCore.Unprotect(container, ExternalKeyShare, out crc);
                AssetBundle bundle = AssetBundle.LoadFromMemory(payload, crc);
                if (bundle == null)
                {
                    throw new InvalidDataException("Unity rejected the authenticated " + role + " AssetBundle payload.");
                }
                return bundle;
            }
            catch (HoverBikeAssetCore.ProtectedAssetException exception)
            {
                throw new InvalidDataException("Protected " + role + " AssetBundle authentication failed.", exception);
            }
            finally
            {
                // Both buffers are zeroed on success and on failure; Clear skips a buffer that was
                // never assigned.
                Clear(container);
                Clear(payload);
            }
        }

        /// <summary>
        /// Asks the game to parse a mod-folder identifier, then requires the resolved path, after
        /// full-path normalisation and ignoring case, to equal Resources/hoverbike.unity3d in this
        /// mod's folder. The parser's own string is returned rather than the normalised one, so the
        /// cache key uses the path exactly as the game produced it.
        /// </summary>
        private static string ResolveMainBundlePath(Mod mod)
        {
            DataLoader.DataPathIdentifier identifier = DataLoader.ParseDataPathIdentifier("#@modfolder(" + mod.Name + "):Resources/" + MainVirtualFileName + "?" + MainAssetName);
            if (!identifier.IsBundle || string.IsNullOrEmpty(identifier.BundlePath) || !identifier.FromMod)
            {
                throw new InvalidDataException("The game did not resolve the Nightwake-9 mod BundlePath.");
            }

            string expected = Path.GetFullPath(Path.Combine(mod.Path, "Resources", MainVirtualFileName));
            string actual = Path.GetFullPath(identifier.BundlePath);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The resolved Nightwake-9 BundlePath does not match the mod path.");
            }
            return identifier.BundlePath;
        }

        private static bool ContainsAssetName(AssetBundle bundle, string expected)
        {
            string[] names = bundle.GetAllAssetNames();
            for (int index = 0; index < names.Length; index++)
            {
                if (string.Equals(names[index], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The rider bundle is released before the main bundle.
        /// </summary>
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            HoverBikeRiderAnimationAssets.Shutdown();
            ShutdownMainBundle();
        }

        /// <summary>
        /// The fields are reset before any unloading, so the state is cleared even if unloading
        /// throws and a later Initialize can run again.
        /// </summary>
        private static void ShutdownMainBundle()
        {
            AssetBundle bundle = mainBundle;
            string key = mainBundleKey;
            mainBundle = null;
            mainBundleKey = null;
            initialized = false;
            if (bundle == null)
            {
                return;
            }

            Dictionary<string, AssetBundleManager.AssetBundleRef> refs = AssetBundleManager.Instance.dictAssetBundleRefs;
            AssetBundleManager.AssetBundleRef reference;
            // The entry is removed only if it still points at this same bundle, so an entry that
            // other code has put under the key stays in place.
            if (!string.IsNullOrEmpty(key) && refs.TryGetValue(key, out reference) && ReferenceEquals(reference.assetBundle, bundle))
            {
                refs.Remove(key);
                reference.assetBundle = null;
            }
            // Unload(true) also destroys objects already loaded from the bundle.
            bundle.Unload(true);
            Log.Out("[HBK Assets 1.0.2] Protected AssetBundle cache released at game shutdown.");
        }

        private static void Clear(byte[] buffer)
        {
            if (buffer != null)
            {
                Array.Clear(buffer, 0, buffer.Length);
            }
        }
    }
}
