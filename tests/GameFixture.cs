using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HoverBikeMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoverBikeMod.Tests
{
    // One game session: the mod folder loaded through the stand-in, flat ground, and
    // the game's shutdown at the end.
    internal sealed class GameFixture : IDisposable
    {
        /// <summary>
        /// Reads the mod folder from the assembly metadata named HoverBikeModFolder; First throws
        /// if that entry is absent, which fails the static initialisation of this type.
        /// </summary>
        public static readonly string BuiltModFolder = typeof(GameFixture).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(item => item.Key == "HoverBikeModFolder").Value;

        public readonly World World = new World();
        public readonly StringWriter Output = new StringWriter();
        private readonly TextWriter previousOutput = Console.Out;

        public GameFixture(bool dedicatedServer = false, string modFolder = null)
        {
            Console.SetOut(Output);
            GameManager.IsDedicatedServer = dedicatedServer;
            // A 1 m thick box centred at y -0.5 puts the ground's top at y 0, so spawn heights are
            // heights above it.
            World.AddBox("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(500f, 1f, 500f), "Terrain");
            ModManager.LoadMod(modFolder ?? BuiltModFolder);
        }

        public readonly List<EntityHoverBike> Bikes = new List<EntityHoverBike>();

        public EntityHoverBike SpawnMountedBike(bool male = true, float x = 0f, float height = 1.3f)
        {
            var bike = (EntityHoverBike)World.SpawnEntity("vehicleHoverBike", new Vector3(x, height, 0f));
            bike.IsEngineRunning = true;
            bike.AttachEntityToSelf(World.SpawnLocalPlayer(male, Vector3.zero), 0);
            Bikes.Add(bike);
            return bike;
        }

        // Gives every bike the same input for a while.
        public void Drive(float seconds, float forward = 0f, float strafe = 0f, bool jump = false, bool down = false, bool turbo = false)
        {
            foreach (EntityHoverBike bike in Bikes)
            {
                MovementInput input = bike.movementInput;
                input.moveForward = forward;
                input.moveStrafe = strafe;
                input.jump = jump;
                input.down = down;
                input.running = turbo;
            }
            World.RunSeconds(seconds);
        }

        // Clearance as the probes measure it: the sphere's travel down to the ground.
        public static float Clearance(EntityHoverBike bike)
        {
            var hits = new RaycastHit[8];
            // Up to eight hits of a 0.16 m sphere cast 50 m down from the centre probe, triggers
            // ignored; Min throws when nothing is hit, as with no ground in range.
            int count = Physics.SphereCastNonAlloc(bike.PhysicsTransform.Find("Probes/ProbeCenter").position, 0.16f, Vector3.down, hits, 50f, ~0, QueryTriggerInteraction.Ignore);
            return hits.Take(count).Min(hit => hit.distance);
        }

        public static float Tilt(EntityHoverBike bike)
        {
            // The clamp keeps rounding from pushing the dot product outside Acos's domain; upright
            // gives a dot of 1 and 0 degrees, lying on its side gives 90.
            return (float)Math.Acos(Mathf.Clamp(Vector3.Dot(bike.PhysicsTransform.up, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static float PlanarSpeed(EntityHoverBike bike)
        {
            // Vertical velocity is dropped: (3, -9, 4) gives 5.
            return new Vector3(bike.vehicleRB.velocity.x, 0f, bike.vehicleRB.velocity.z).magnitude;
        }

        public void Dispose()
        {
            // Shutdown runs before the console is restored, so its messages still land in Output.
            World.Shutdown();
            GameManager.IsDedicatedServer = false;
            Console.SetOut(previousOutput);
        }
    }
}
