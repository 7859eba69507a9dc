using System.Linq;
using UnityEngine;
using Xunit;

namespace HoverBikeMod.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Looks up the clip sampled on the rider's animator object; RunFrame clears
        /// AnimationClip.Sampled right after Update, so a hit means the clip was sampled later in
        /// the latest frame, and a miss gives null.
        /// </summary>
        private static AnimationClip SampledClip(EntityAlive rider)
        {
            AnimationClip clip;
            return AnimationClip.Sampled.TryGetValue(rider.emodel.avatarController.GetAnimator().gameObject, out clip) ? clip : null;
        }

        /// <summary>
        /// Lists, in this fixed order, the children under Effects whose own active flag is set; a
        /// missing child makes Find return null and the .gameObject access throw.
        /// </summary>
        private static string[] ShownEffects(EntityHoverBike bike)
        {
            Transform effects = bike.ModelTransform.Find("Effects");
            return new[] { "Hover", "Thrust", "Turbo", "ClimbBurst" }.Where(name => effects.Find(name).gameObject.activeSelf).ToArray();
        }

        [Fact]
        public void MountingBindsTheRidersClipAndSeatAndDismountReleasesThem()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike male = game.SpawnMountedBike();
                EntityHoverBike female = game.SpawnMountedBike(male: false, x: 10f);
                var femaleRider = (EntityAlive)female.GetAttached(0);
                game.Drive(0.1f);

                Assert.Equal("HoverBike_RiderPose", SampledClip((EntityAlive)male.GetAttached(0)).name);
                Assert.Equal("HoverBike_RiderPose_Female", SampledClip(femaleRider).name);
                Assert.Empty(femaleRider.IKTargets);
                // The seat offset is measured in the bike's local space; the int argument rounds
                // both values to that many decimals, so 0.6 and -0.14 are checked to hundredths
                // and the 5 degree relative pitch to whole degrees.
                Vector3 seat = female.transform.InverseTransformPoint(femaleRider.transform.position);
                Assert.Equal(0.6f, seat.y, 2);
                Assert.Equal(-0.14f, seat.z, 2);
                Assert.Equal(5f, (Quaternion.Inverse(female.transform.rotation) * femaleRider.transform.rotation).eulerAngles.x, 0);
                Assert.Equal(0.88f, femaleRider.ModelTransform.Find("Player/Origin/Hips").localPosition.y, 3);

                // Only the dismounted rider loses her entry; the rider on the other bike keeps his
                // clip.
                female.DetachEntity(femaleRider);
                game.Drive(0.1f);
                Assert.Null(SampledClip(femaleRider));
                Assert.NotNull(SampledClip((EntityAlive)male.GetAttached(0)));
            }
        }

        [Fact]
        public void EffectsAndHeadlightFollowTheBikesState()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                Light headlight = bike.ModelTransform.GetComponentsInChildren<Light>(true).Single();
                game.Drive(3f, forward: 1f, turbo: true);
                Assert.Equal(new[] { "Hover", "Thrust", "Turbo" }, ShownEffects(bike));
                Assert.False(headlight.enabled);

                // The game rebuilds the model: the new one's headlight is bound.
                Transform rebuilt = Object.Instantiate(bike.ModelTransform.gameObject).transform;
                Object.Destroy(bike.ModelTransform.gameObject);
                bike.ModelTransform = rebuilt;
                headlight = rebuilt.GetComponentsInChildren<Light>(true).Single();

                bike.IsHeadlightOn = true;
                bike.vehicle.EffectLightIntensity = 0.5f;
                game.Drive(0.3f, jump: true);
                Assert.Contains("ClimbBurst", ShownEffects(bike));
                Assert.True(headlight.enabled);
                Assert.Equal(1.25f, headlight.intensity, 3);

                bike.IsEngineRunning = false;
                game.Drive(0.1f);
                Assert.Empty(ShownEffects(bike));
            }
        }

        [Fact]
        public void TurboWidensTheDriversViewUntilTurboEndsOrTheDriverDismounts()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                var driver = (EntityPlayerLocal)bike.GetAttached(0);
                game.Drive(3f, forward: 1f);
                Assert.Equal(60f, driver.playerCamera.fieldOfView);
                game.Drive(3f, forward: 1f, turbo: true);
                Assert.InRange(driver.playerCamera.fieldOfView, 66f, 71f);
                // Twelve draws from the last frame's OnGUI must have an alpha above 0.08; fainter
                // draws are not counted.
                Assert.Equal(12, GUI.Drawn.Count(draw => draw.Value.a > 0.08f));
                game.Drive(1f, forward: 1f);
                Assert.Equal(60f, driver.playerCamera.fieldOfView);
                Assert.Empty(GUI.Drawn);

                game.Drive(3f, forward: 1f, turbo: true);
                bike.DetachEntity(driver);
                game.Drive(0.1f);
                Assert.Equal(60f, driver.playerCamera.fieldOfView);
                // Dismounting removes the speed-presentation component from the camera as well as
                // restoring the 60 degree view.
                Assert.Null(driver.playerCamera.GetComponent<HoverBikeSpeedPresentation>());
            }
        }

        [Fact]
        public void UnloadClearsTheBikesEffectsHeadlightViewAndRiderBinding()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                var driver = (EntityPlayerLocal)bike.GetAttached(0);
                Light headlight = bike.ModelTransform.GetComponentsInChildren<Light>(true).Single();
                bike.IsHeadlightOn = true;
                game.Drive(3f, forward: 1f, turbo: true);

                // The checks reuse the headlight and driver captured before unloading, so they
                // test that the unload itself switched them off and restored the view.
                game.World.Unload(bike);
                game.World.RunSeconds(0.1f);
                Assert.Empty(ShownEffects(bike));
                Assert.False(headlight.enabled);
                Assert.Equal(60f, driver.playerCamera.fieldOfView);
                Assert.Null(SampledClip(driver));
            }
        }

        [Fact]
        public void ADedicatedServerRunsNoClientVisuals()
        {
            using (var game = new GameFixture(dedicatedServer: true))
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                var driver = (EntityPlayerLocal)bike.GetAttached(0);
                game.Drive(3f, forward: 1f, turbo: true);
                // On the server the effect children still switch, including ClimbBurst with no
                // jump input, while the view, clips and GUI stay untouched.
                Assert.Equal(new[] { "Hover", "Thrust", "Turbo", "ClimbBurst" }, ShownEffects(bike));
                Assert.Equal(60f, driver.playerCamera.fieldOfView);
                Assert.Empty(AnimationClip.Sampled);
                Assert.Empty(GUI.Drawn);
            }
        }
    }
}
