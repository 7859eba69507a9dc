/*
 * xUnit tests for the hover bike, each building its own GameFixture inside a using block so the
 * world is disposed when the test ends. A test spawns one or more mounted bikes, then advances
 * simulated time with Drive, passing input flags such as forward, strafe, turbo, jump or down. It
 * asserts ranges on the fixture's Clearance, PlanarSpeed and Tilt helpers, vertical velocity,
 * heading and health. Each Drive call continues from the state left by the one before, so the
 * order of calls within a test is part of what is being tested.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static HoverBikeMod.Tests.GameFixture;

namespace HoverBikeMod.Tests
{
    public class VehicleTests
    {
        [Fact]
        public void SpawnResolvesTheProbesDisablesWheelsAndCalibratesTheModel()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                Assert.All(bike.PhysicsTransform.GetComponentsInChildren<WheelCollider>(true), wheel => Assert.False(wheel.enabled));
                // The final argument 3 makes xUnit compare the two values rounded to three decimal
                // places.
                Assert.Equal(-0.1f, bike.ModelTransform.Find("M").localPosition.y, 3);
                game.Drive(2f);
                // After two seconds with no input the bike is expected to have settled into its
                // hover band.
                Assert.InRange(Clearance(bike), 1.0f, 1.2f);
            }
        }

        [Fact]
        public void PoweredHoverHoldsCruiseAndJumpOrCrouchMoveItWithinTheLimits()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                game.Drive(3f);
                Assert.InRange(Clearance(bike), 1.07f, 1.13f);
                game.Drive(6f, jump: true);
                Assert.InRange(Clearance(bike), 2.95f, 3.1f);
                game.Drive(6f, down: true);
                Assert.InRange(Clearance(bike), 0.7f, 0.8f);
                // Turning the engine off is checked last, so it settles below the 0.7–0.8 crouch
                // band reached just before.
                bike.IsEngineRunning = false;
                game.Drive(4f);
                Assert.InRange(Clearance(bike), 0.55f, 0.65f);
            }
        }

        [Fact]
        public void OffALedgeTheDescentIsLimitedAndForwardMomentumIsKept()
        {
            using (var game = new GameFixture())
            {
                // The box is centred at y 4 with height 8, so its top is at y 8, and it spans z
                // −90 to 10; the spawn height of 9.3 puts the bike above that top.
                game.World.AddBox("Ledge", new Vector3(0f, 4f, -40f), new Vector3(20f, 8f, 100f), "Default");
                EntityHoverBike bike = game.SpawnMountedBike(height: 9.3f);
                game.Drive(1f, forward: 1f);
                float leavingSpeed = PlanarSpeed(bike);
                // The loop starts from zero, so only downward vertical speeds can lower this
                // value.
                float lowest = 0f;
                // The loop stops once the bike is 1.5 below the ledge top, stepping one fixed
                // physics step per iteration.
                while (bike.PhysicsTransform.position.y > 6.5f)
                {
                    game.Drive(Time.fixedDeltaTime, forward: 1f);
                    lowest = Mathf.Min(lowest, bike.vehicleRB.velocity.y);
                }
                // The bound −3.5 × 1.1 = −3.85, so the fastest descent must lie between 3 and 3.85
                // units per second downward.
                Assert.InRange(lowest, -3.5f * 1.1f, -3f);
                // A 2% loss of planar speed is tolerated while falling.
                Assert.True(PlanarSpeed(bike) >= leavingSpeed * 0.98f, "momentum " + leavingSpeed + " -> " + PlanarSpeed(bike));
            }
        }

        [Fact]
        public void DriveReachesTheSpeedLimitsAndStrafeTurns()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                game.Drive(4f, forward: 1f);
                Assert.InRange(PlanarSpeed(bike), 11f, 12.01f);
                game.Drive(4f, forward: 1f, turbo: true);
                Assert.InRange(PlanarSpeed(bike), 17f, 18.01f);
                game.Drive(1f, forward: 1f, strafe: 1f);
                // One second of strafe input must swing the yaw into 40–80 degrees and also bank
                // the bike by 10–20 degrees.
                Assert.InRange(bike.PhysicsTransform.eulerAngles.y, 40f, 80f);
                Assert.InRange(Tilt(bike), 10f, 20f);
                game.Drive(5f, forward: -1f);
                // Reversing for five seconds slows the bike from turbo speed and settles it near
                // 5.
                Assert.InRange(PlanarSpeed(bike), 4.5f, 5.01f);
            }
        }

        [Fact]
        public void FreshTurboAndJumpPressesStartBurstsThatCooldownsHoldBack()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike bike = game.SpawnMountedBike();
                game.Drive(1f);
                // Measures the planar speed gained over 0.2 s of turbo forward, starting from a
                // fresh press.
                Func<float> gain = () =>
                {
                    float before = PlanarSpeed(bike);
                    game.Drive(0.2f, forward: 1f, turbo: true);
                    return PlanarSpeed(bike) - before;
                };
                float burst = gain();
                // The second press starts 1.5 s after the first one began. The third press comes a
                // further 1.7 s later, which must be late enough for the burst to return.
                game.Drive(1.3f);
                float coolingDown = gain();
                game.Drive(1.5f);
                Assert.True(burst > coolingDown * 1.6f && gain() > coolingDown * 1.6f, "forward burst " + burst + " vs " + coolingDown);

                // Each call idles for 1 s and then jumps for 0.3 s, so the three presses begin 1.3
                // s apart. The first and third calls must both beat the second by more than 1 unit
                // per second of vertical speed.
                Func<float> climb = () =>
                {
                    game.Drive(1f);
                    game.Drive(0.3f, jump: true);
                    return bike.vehicleRB.velocity.y;
                };
                float climbBurst = climb();
                float climbCoolingDown = climb();
                Assert.True(climbBurst > climbCoolingDown + 1f && climb() > climbCoolingDown + 1f, "climb burst " + climbBurst + " vs " + climbCoolingDown);
            }
        }

        [Fact]
        public void RisingGroundAheadLiftsTheBikeBeforeItIsReachedAndADropAddsDiveSpeed()
        {
            using (var game = new GameFixture())
            {
                // The step spans y 0 to 1 and z 15 to 35.
                game.World.AddBox("Step", new Vector3(0f, 0.5f, 25f), new Vector3(20f, 1f, 20f), "Default");
                EntityHoverBike bike = game.SpawnMountedBike();
                float highest = 0f;
                float fastest = 0f;
                while (bike.PhysicsTransform.position.z < 50f)
                {
                    game.Drive(Time.fixedDeltaTime, forward: 1f);
                    float z = bike.PhysicsTransform.position.z;
                    // Clearance is only recorded up to z 13.5, 1.5 before the step edge, so any
                    // lift seen here came before the bike was over the step.
                    highest = z < 13.5f ? Mathf.Max(highest, Clearance(bike)) : highest;
                    fastest = z > 35f ? Mathf.Max(fastest, PlanarSpeed(bike)) : fastest;
                }
                Assert.True(highest > 1.3f, "pre-rise " + highest);
                // The peak must come after z 35, where the step ends, and must beat the forward
                // limit by 0.6.
                Assert.True(fastest > bike.vehicle.VelocityMaxForward + 0.6f, "dive " + fastest);
            }
        }

        [Fact]
        public void ModulesChangeClearanceClimbAndTurnRateAndDurabilityKeepsDamage()
        {
            using (var game = new GameFixture())
            {
                EntityHoverBike plain = game.SpawnMountedBike();
                EntityHoverBike lift = game.SpawnMountedBike(x: 10f);
                EntityHoverBike highLift = game.SpawnMountedBike(x: 20f);
                EntityHoverBike steering = game.SpawnMountedBike(x: 30f);
                // Health is set before the modification is added; the checks after two seconds of
                // driving expect new max and current values for both lift bikes.
                highLift.Health = 1300;
                lift.vehicle.itemValue.Modifications.Add(ItemClassModifier.list["modHoverBikeLift"]);
                highLift.vehicle.itemValue.Modifications.Add(ItemClassModifier.list["modHoverBikeHighLift"]);
                steering.vehicle.itemValue.Modifications.Add(ItemClassModifier.list["modHoverBikeSteering"]);

                game.Drive(2f, forward: 1f);
                Assert.Equal(1750, highLift.GetMaxHealth());
                Assert.Equal(1550, highLift.Health);
                Assert.Equal(1600, lift.Health);
                game.Drive(1f, forward: 1f, strafe: 1f);
                // The steering bike must have turned more than 1.1 times the plain bike's yaw over
                // the same one second of input.
                Assert.True(steering.PhysicsTransform.eulerAngles.y > plain.PhysicsTransform.eulerAngles.y * 1.1f);

                game.Drive(2f);
                game.Drive(0.4f, jump: true);
                // Jumping for 0.4 s after two idle seconds must already lift the high-lift bike
                // 0.2 higher than the plain one.
                Assert.True(Clearance(highLift) > Clearance(plain) + 0.2f, "high lift climb burst");
                // Eight more seconds of jump lets each bike settle at its own ceiling.
                game.Drive(8f, jump: true);
                Assert.InRange(Clearance(plain), 2.95f, 3.1f);
                Assert.InRange(Clearance(lift), 4.2f, 4.35f);
                Assert.True(Clearance(highLift) > 7f, "high lift clearance " + Clearance(highLift));
            }
        }

        [Fact]
        public void EntityClassPropertiesChangeTheBehaviourWithinTheirClamps()
        {
            using (var game = new GameFixture())
            {
                // The class properties are read when a bike spawns, so each bike keeps the value
                // set just before its own spawn.
                DynamicProperties properties = EntityClass.list[EntityClass.FromString("vehicleHoverBike")].Properties;
                properties.Values["HoverCruiseClearance"] = "2.0";
                EntityHoverBike raised = game.SpawnMountedBike();
                properties.Values["HoverCruiseClearance"] = "9";
                // A requested clearance of 9 is expected to be clamped to about 3.
                EntityHoverBike clamped = game.SpawnMountedBike(x: 10f);
                game.Drive(5f);
                Assert.InRange(Clearance(raised), 1.95f, 2.05f);
                Assert.InRange(Clearance(clamped), 2.95f, 3.05f);
            }
        }
    }
}
