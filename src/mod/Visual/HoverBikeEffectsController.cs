/*
 * Keeps four effect objects under a vehicle model shown or hidden to match the flags passed to
 * each Sync call. Whenever the model transform changes, the effects are looked up again by path
 * and cached in an array indexed by the effect constants, with a warning for each one that is
 * missing. Clear hides whatever is cached and forgets the model, so the next Sync with a model
 * binds afresh.
 */
using UnityEngine;

namespace HoverBikeMod
{
    internal sealed class HoverBikeEffectsController
    {
        /// <summary>
        /// The order here must match the index constants below, because each constant is used as a
        /// slot in this array.
        /// </summary>
        private static readonly string[] EffectPaths =
        {
            "Effects/Hover",
            "Effects/Thrust",
            "Effects/Turbo",
            "Effects/ClimbBurst"
        };

        private const int HoverEffect = 0;
        private const int ThrustEffect = 1;
        private const int TurboEffect = 2;
        private const int ClimbBurstEffect = 3;

        private readonly GameObject[] effects = new GameObject[EffectPaths.Length];
        private Transform model;

        public void Sync(Transform modelTransform, int entityId, bool powered, bool sustainedMotion, bool turbo, bool climbBurst, bool newClimbBurst, float deltaTime)
        {
            // A new model, or a model going to null, first hides the effects on the old one so
            // they are not left active.
            if (modelTransform != model)
            {
                Clear();
                model = modelTransform;
                // With a null model the loop does not run, so every slot stays empty and later
                // SetShown calls do nothing.
                for (int index = 0; model != null && index < EffectPaths.Length; index++)
                {
                    Transform node = model.Find(EffectPaths[index]);
                    effects[index] = node != null ? node.gameObject : null;
                    if (node == null)
                    {
                        Log.Warning("[HBK] Missing effect '" + EffectPaths[index] + "' for entity " + entityId + ".");
                    }
                }
            }

            // A new climb burst restarts its effect from the beginning.
            if (newClimbBurst)
            {
                // When climbBurst is also true, the SetShown below reactivates the effect in the
                // same call, giving an off-then-on restart.
                SetShown(ClimbBurstEffect, false);
            }
            SetShown(HoverEffect, powered);
            SetShown(ThrustEffect, sustainedMotion);
            SetShown(TurboEffect, turbo);
            SetShown(ClimbBurstEffect, climbBurst);
        }

        public void Clear()
        {
            for (int index = 0; index < effects.Length; index++)
            {
                SetShown(index, false);
                effects[index] = null;
            }
            model = null;
        }

        private void SetShown(int index, bool shown)
        {
            // SetActive is called only when the state actually changes; empty slots are skipped.
            if (effects[index] != null && effects[index].activeSelf != shown)
            {
                effects[index].SetActive(shown);
            }
        }
    }
}
