/*
 * Keeps a vehicle model's Light components in step with the headlight state: Sync caches the
 * lights and their prefab intensities whenever the model changes, then sets each light's enabled
 * flag and scaled intensity on every call, while Clear restores the lights and forgets them.
 */
using UnityEngine;

namespace HoverBikeMod
{
    internal sealed class HoverBikeHeadlightController
    {
        private Transform model;
        private Light[] lights = new Light[0];
        private float[] prefabIntensities = new float[0];

        public void Sync(Transform modelTransform, int entityId, bool headlightOn, float intensity)
        {
            if (modelTransform != model)
            {
                Clear();
                model = modelTransform;
                if (model != null)
                {
                    lights = model.GetComponentsInChildren<Light>(true);
                    prefabIntensities = new float[lights.Length];
                    for (int index = 0; index < lights.Length; index++)
                    {
                        prefabIntensities[index] = lights[index].intensity;
                    }
                    if (lights.Length == 0)
                    {
                        Log.Warning("[HBK] No headlight found for entity " + entityId + ".");
                    }
                }
            }

            for (int index = 0; index < lights.Length; index++)
            {
                lights[index].enabled = headlightOn;
                // Scales the cached prefab value, so repeated calls don't compound: a prefab value
                // of 2 at intensity 1.5 gives 3 each time, and a negative intensity gives 0.
                lights[index].intensity = prefabIntensities[index] * Mathf.Max(0f, intensity);
            }
        }

        public void Clear()
        {
            for (int index = 0; index < lights.Length; index++)
            {
                // A light destroyed along with its model compares equal to null under Unity's
                // rules, so it is skipped.
                if (lights[index] == null)
                {
                    continue;
                }
                lights[index].enabled = false;
                lights[index].intensity = prefabIntensities[index];
            }
            lights = new Light[0];
            prefabIntensities = new float[0];
            model = null;
        }
    }
}
