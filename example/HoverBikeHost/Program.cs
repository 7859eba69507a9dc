// The game's part, done through the stand-in: load the built mod folder, spawn the
// hover bike over flat ground and a local player, mount it, run the input phases at
// the fixed step and print what the mod produced after each phase.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HoverBikeHost
{
    public static class Program
    {
        private const string Usage =
            "usage: HoverBikeHost [--female] [--module NAME]... [--headlight] [--block] [--ledge] [--server] [--mod FOLDER] PHASE...\n" +
            "  PHASE is name:seconds, names joined with '+': forward, back, left, right, jump, down, turbo, idle, off";

        public static int Main(string[] args)
        {
            // The default mod folder comes from the assembly metadata entry HoverBikeModFolder,
            // which must exist for First to succeed; --mod replaces it.
            string modFolder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(item => item.Key == "HoverBikeModFolder").Value;
            bool female = false;
            bool headlight = false;
            bool block = false;
            bool ledge = false;
            var modules = new List<string>();
            var phases = new List<string>();
            // Flags may appear anywhere. --module and --mod consume the following argument, and
            // every other argument is kept in order as a phase.
            for (int index = 0; index < args.Length; index++)
            {
                switch (args[index])
                {
                    case "--female": female = true; break;
                    case "--headlight": headlight = true; break;
                    case "--block": block = true; break;
                    case "--ledge": ledge = true; break;
                    case "--server": GameManager.IsDedicatedServer = true; break;
                    case "--module": modules.Add(args[++index]); break;
                    case "--mod": modFolder = args[++index]; break;
                    default: phases.Add(args[index]); break;
                }
            }
            // Only the name:seconds shape is checked here; on failure the usage goes to stderr and
            // the exit code is 2.
            if (phases.Count == 0 || phases.Any(phase => !phase.Contains(':')))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var world = new World();
            ModManager.LoadMod(modFolder);
            // The ground's top face is at y = 0 (centre -0.5, height 1), on the Terrain layer.
            world.AddBox("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(500f, 1f, 500f), "Terrain");
            if (block)
            {
                // The block's top is at y = 1 and it spans z from 15 to 65.
                world.AddBox("Block", new Vector3(0f, 0.5f, 40f), new Vector3(20f, 1f, 50f), "Default");
            }
            if (ledge)
            {
                // The ledge's top is at y = 8 and it spans z from -90 to 10, so the spawn point
                // sits on it. The bike then starts at 9.3, the same 1.3 above the surface as on
                // flat ground.
                world.AddBox("Ledge", new Vector3(0f, 4f, -40f), new Vector3(20f, 8f, 100f), "Default");
            }
            var bike = (EntityDriveable)world.SpawnEntity("vehicleHoverBike", new Vector3(0f, ledge ? 9.3f : 1.3f, 0f));
            // The first argument is the negation of --female.
            EntityPlayerLocal player = world.SpawnLocalPlayer(!female, Vector3.zero);
            foreach (string module in modules)
            {
                // Modules are looked up by name and added to the bike's item before the player
                // mounts.
                bike.vehicle.itemValue.Modifications.Add(ItemClassModifier.list[module]);
            }
            bike.IsHeadlightOn = headlight;
            // The player takes seat 0.
            bike.AttachEntityToSelf(player, 0);

            foreach (string phase in phases)
            {
                string[] parts = phase.Split(':');
                string[] names = parts[0].Split('+');
                MovementInput input = bike.movementInput;
                input.running = names.Contains("turbo");
                // Turbo forces full forward even when back is named; right wins over left, for
                // example "back+turbo" gives 1 and "left+right" gives 1.
                input.moveForward = names.Contains("forward") || input.running ? 1f : names.Contains("back") ? -1f : 0f;
                input.moveStrafe = names.Contains("right") ? 1f : names.Contains("left") ? -1f : 0f;
                input.jump = names.Contains("jump");
                input.down = names.Contains("down");
                // The engine runs unless "off" is named. Names such as "idle" match no check, so
                // they give zero input with the engine on.
                bike.IsEngineRunning = !names.Contains("off");
                // Seconds are parsed with the invariant culture, so "2.5" reads the same in every
                // locale.
                world.RunSeconds(float.Parse(parts[1], CultureInfo.InvariantCulture));
                Console.WriteLine(Describe(parts[0], bike, player));
            }

            // One fixed step after detaching lets the dismount take effect before the last report.
            bike.DetachEntity(player);
            world.RunSeconds(Time.fixedDeltaTime);
            Console.WriteLine(Describe("dismount", bike, player));
            world.Shutdown();
            return 0;
        }

        private static string Describe(string phase, EntityDriveable bike, EntityPlayerLocal player)
        {
            Transform physics = bike.PhysicsTransform;
            var hits = new RaycastHit[8];
            // A sphere of radius 0.16 is cast straight down from the centre probe, up to 50 units,
            // against every layer and ignoring triggers. Clearance is the nearest hit, or NaN when
            // nothing lies within 50.
            int count = Physics.SphereCastNonAlloc(physics.Find("Probes/ProbeCenter").position, 0.16f, Vector3.down, hits, 50f, ~0, QueryTriggerInteraction.Ignore);
            Vector3 velocity = bike.vehicleRB.velocity;
            Light light = bike.ModelTransform.GetComponentsInChildren<Light>(true).FirstOrDefault();
            Transform effects = bike.ModelTransform.Find("Effects");
            // Lists the names of the active direct children of Effects, since inactive ones are
            // excluded here.
            string shown = string.Join(",", bike.ModelTransform.GetComponentsInChildren<Transform>(false).Where(node => node.parent == effects).Select(node => node.name));
            AnimationClip clip;
            // The clip sampled onto the player's animator object in this frame; it stays null, and
            // prints "none", if nothing was sampled.
            AnimationClip.Sampled.TryGetValue(player.emodel.avatarController.GetAnimator().gameObject, out clip);
            // Reports the highest alpha among this frame's recorded GUI draws, or 0 when nothing
            // was drawn.
            float lines = GUI.Drawn.Select(draw => draw.Value.a).DefaultIfEmpty(0f).Max();
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0,-14} clearance={1:0.00} speed={2:0.0} vy={3:0.0} heading={4:0} tilt={5:0.0} health={6}/{7} effects=[{8}] headlight={9:0.00} fov={10:0.0} lines={11:0.00} clip={12} seat={13}",
                phase,
                count > 0 ? hits.Take(count).Min(hit => hit.distance) : float.NaN,
                new Vector3(velocity.x, 0f, velocity.z).magnitude,
                velocity.y,
                physics.eulerAngles.y,
                Math.Acos(Mathf.Clamp(Vector3.Dot(physics.up, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg,
                bike.Health,
                bike.GetMaxHealth(),
                shown,
                light != null && light.enabled ? light.intensity : 0f,
                player.playerCamera.fieldOfView,
                lines,
                clip != null ? clip.name : "none",
                bike.transform.InverseTransformPoint(player.transform.position));
        }
    }
}
