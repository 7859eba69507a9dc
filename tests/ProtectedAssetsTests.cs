/*
 * Checks the protected-asset path through the mod loader: a good container registers the main
 * bundle and loads calibration and rider clips, a tampered or foreign container fails the load
 * with nothing cached, and a bad calibration file only warns. Tests that alter files work on a
 * temporary copy of the built mod from ContainerSealer.CopyModFolder. The last test disposes its
 * fixture by hand so it can inspect what game shutdown released.
 */
using System;
using System.IO;
using System.Linq;
using HoverBikeAssetCore;
using UnityEngine;
using Xunit;

namespace HoverBikeMod.Tests
{
    public class ProtectedAssetsTests
    {
        private const string MainAsset = "assets/hoverbike/prefabs/hoverbikep.prefab";
        private static readonly byte[] ShippedKeyShare = new byte[32];

        [Fact]
        public void InitModRegistersTheMainBundleAndLoadsCalibrationAndClips()
        {
            using (var game = new GameFixture())
            {
                string virtualPath = Path.Combine(GameFixture.BuiltModFolder, "Resources/hoverbike.unity3d");
                // The registry key is the bundle's path with "1" appended, and the reference keeps
                // the plain path as its url.
                AssetBundleManager.AssetBundleRef reference = AssetBundleManager.Instance.dictAssetBundleRefs[virtualPath + "1"];
                Assert.Equal(virtualPath, reference.url);
                GameObject prefab = DataLoader.LoadAsset<GameObject>(EntityClass.list[EntityClass.FromString("vehicleHoverBike")].Properties.Values["Mesh"]);
                // The entity's Mesh property must resolve to the very object the registered bundle
                // returns, not a copy.
                Assert.Same(reference.assetBundle.LoadAsset<GameObject>(MainAsset), prefab);

                HoverBikeCalibrationData calibration;
                AnimationClip male;
                AnimationClip female;
                Assert.True(HoverBikeRiderAnimationAssets.TryGetCalibration(out calibration));
                Assert.True(HoverBikeRiderAnimationAssets.TryGetClip(true, out male));
                Assert.True(HoverBikeRiderAnimationAssets.TryGetClip(false, out female));
                Assert.Equal("HoverBike_RiderPose_Female", female.name);
                Assert.Contains("Hoverbike 1.0.3 loaded", game.Output.ToString());
                Assert.Contains("authenticated and registered", game.Output.ToString());
            }
        }

        [Fact]
        public void AlteredOrForeignContainersFailInitModAndLeaveTheCacheEmpty()
        {
            string folder = ContainerSealer.CopyModFolder();
            string container = Path.Combine(folder, "Resources", "hoverbike.cabp");
            byte[] original = File.ReadAllBytes(container);
            uint crc;
            // A clone is passed so original keeps the file's bytes for the altered and truncated
            // cases, whatever Unprotect does with its argument.
            byte[] payload = ProtectedAssetCore.Unprotect((byte[])original.Clone(), ShippedKeyShare, out crc);

            byte[] altered = (byte[])original.Clone();
            altered[altered.Length / 2] ^= 0x40;
            byte[] foreignKeyShare = Enumerable.Repeat((byte)7, 32).ToArray();
            foreach (byte[] bytes in new[] { altered, ContainerSealer.Seal(payload, crc, foreignKeyShare) })
            {
                File.WriteAllBytes(container, bytes);
                new World();
                // The loader wraps the container error in InvalidDataException with the
                // ProtectedAssetException inside, and nothing is left registered.
                var failure = Assert.Throws<InvalidDataException>(() => ModManager.LoadMod(folder));
                Assert.IsType<ProtectedAssetException>(failure.InnerException);
                Assert.Empty(AssetBundleManager.Instance.dictAssetBundleRefs);
            }

            // 40 bytes is shorter than the 41-byte header ContainerSealer writes, before any
            // ciphertext or tag.
            Assert.Throws<ProtectedAssetException>(() => ProtectedAssetCore.Unprotect(original.Take(40).ToArray(), ShippedKeyShare, out crc));
            File.Delete(container);
            // With the container gone the load fails with FileNotFoundException instead.
            Assert.Throws<FileNotFoundException>(() => ModManager.LoadMod(folder));
        }

        [Theory]
        [InlineData(null, "Full calibration file missing")]
        [InlineData("hoverbike-full-calibration-v0", "schema is missing or unsupported")]
        [InlineData("zero scale", "vehicle scale contains a zero")]
        public void ABadCalibrationIsRejectedWithAWarningAndTheModStillLoads(string change, string warning)
        {
            string folder = ContainerSealer.CopyModFolder();
            string calibration = Path.Combine(folder, "Config", "HoverBike_FullCalibration.json");
            string json = File.ReadAllText(calibration);
            if (change == null)
            {
                File.Delete(calibration);
            }
            else
            {
                // Replace matches the exact text, spacing included, so each change depends on the
                // file's current formatting.
                File.WriteAllText(calibration, change == "zero scale"
                    ? json.Replace("\"bodyLocalScale\": [1, 1, 1]", "\"bodyLocalScale\": [1, 0, 1]")
                    : json.Replace("hoverbike-full-calibration-v1", change));
            }

            using (var game = new GameFixture(modFolder: folder))
            {
                HoverBikeCalibrationData loaded;
                // A missing file logs the warning as given; the other cases log it after "Full
                // calibration rejected: ".
                Assert.Contains("WRN [HBK] " + (change == null ? warning : "Full calibration rejected: " + warning), game.Output.ToString());
                Assert.False(HoverBikeRiderAnimationAssets.TryGetCalibration(out loaded));
                // The main bundle stays registered and a bike still spawns with a physics
                // transform, so a bad calibration does not stop the mod.
                Assert.Single(AssetBundleManager.Instance.dictAssetBundleRefs);
                Assert.NotNull(game.SpawnMountedBike().PhysicsTransform);
            }
        }

        [Fact]
        public void GameShutdownReleasesTheCacheEntryAndBothBundles()
        {
            var game = new GameFixture();
            // Two bundles are loaded while the game runs, and shutdown must leave none.
            Assert.Equal(2, AssetBundle.GetAllLoadedAssetBundles().Length);
            game.Dispose();

            AnimationClip clip;
            Assert.Empty(AssetBundleManager.Instance.dictAssetBundleRefs);
            Assert.Empty(AssetBundle.GetAllLoadedAssetBundles());
            Assert.False(HoverBikeRiderAnimationAssets.TryGetClip(true, out clip));
            // Output stays readable after Dispose because it is the fixture's own StringWriter.
            Assert.Contains("cache released at game shutdown", game.Output.ToString());
        }
    }
}
