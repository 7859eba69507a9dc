/*
 * Drives the driver camera's turbo presentation. Bind records the camera, the driver and the bike,
 * and captures the camera's field of view as the baseline. SetState, called repeatedly, eases a
 * boost added to that baseline and derives the speed-line opacity from it. OnGUI draws the lines
 * at that opacity. Release restores the baseline. SetState and OnGUI do nothing until Bind has set
 * an owner. Binding to a different bike first releases the old one, so a boosted field of view is
 * never captured as the baseline.
 */
using UnityEngine;

namespace HoverBikeMod
{
    // Lives on the local driver's camera: the turbo field-of-view boost and speed lines.
    [DisallowMultipleComponent]
    public sealed class HoverBikeSpeedPresentation : MonoBehaviour
    {
        private const int SpeedLineCount = 12;
        private const float SpeedLineLength = 0.18f;

        private Camera targetCamera;
        private EntityPlayerLocal driver;
        private EntityHoverBike owner;
        private float originalFieldOfView;
        private float currentBoost;
        private float lineOpacity;

        public void Bind(EntityPlayerLocal localDriver, EntityHoverBike vehicle)
        {
            // Rebinding the same pair keeps the current boost and baseline; recapturing would take
            // an already boosted field of view as the original.
            if (ReferenceEquals(owner, vehicle) && ReferenceEquals(driver, localDriver))
            {
                return;
            }
            if (owner != null)
            {
                Release(owner);
            }

            targetCamera = GetComponent<Camera>();
            driver = localDriver;
            owner = vehicle;
            // With no Camera on this object the baseline is 0, and SetState returns early for as
            // long as this binding lasts.
            originalFieldOfView = targetCamera != null ? targetCamera.fieldOfView : 0f;
            currentBoost = 0f;
            lineOpacity = 0f;
        }

        public void SetState(bool turbo, float planarSpeed, float normalMaximumSpeed, float turboMaximumSpeed, float fovBoost, float fovAttackSeconds, float fovReleaseSeconds, float speedLineOpacity)
        {
            if (owner == null || targetCamera == null)
            {
                return;
            }

            // The boost grows as speed goes past the normal maximum toward the turbo maximum.
            float speedRange = Mathf.Max(0.01f, turboMaximumSpeed - normalMaximumSpeed);
            // Example: normal maximum 20, turbo maximum 30, planar speed 25 gives a factor of 0.5,
            // so a fovBoost of 10 targets 5. Without turbo the target is 0.
            float speedFactor = turbo ? Mathf.Clamp01((planarSpeed - normalMaximumSpeed) / speedRange) : 0f;
            float targetBoost = fovBoost * speedFactor;
            float easeSeconds = targetBoost > currentBoost ? fovAttackSeconds : fovReleaseSeconds;
            // The step is sized so that a full swing takes about easeSeconds whatever the
            // distance. Example: fovBoost 10, attack 0.5 s and a 0.02 s frame give 0.4 per frame,
            // so 0 to 10 takes 25 frames.
            float step = Mathf.Max(fovBoost, currentBoost) * Time.deltaTime / Mathf.Max(0.01f, easeSeconds);
            currentBoost = Mathf.MoveTowards(currentBoost, targetBoost, step);
            targetCamera.fieldOfView = originalFieldOfView + currentBoost;
            // The opacity follows the fraction of the full boost reached; a zero fovBoost gives no
            // lines.
            lineOpacity = fovBoost > 0f ? speedLineOpacity * Mathf.Clamp01(currentBoost / fovBoost) : 0f;
        }

        public bool IsBoundTo(EntityHoverBike vehicle)
        {
            return owner != null && ReferenceEquals(owner, vehicle);
        }

        /// <summary>
        /// A call naming any other bike is ignored, so a stale vehicle cannot reset a camera now
        /// bound elsewhere.
        /// </summary>
        public void Release(EntityHoverBike vehicle)
        {
            if (!IsBoundTo(vehicle))
            {
                return;
            }
            if (targetCamera != null)
            {
                targetCamera.fieldOfView = originalFieldOfView;
            }
            owner = null;
            driver = null;
            currentBoost = 0f;
            lineOpacity = 0f;
        }

        private void OnGUI()
        {
            if (owner == null || lineOpacity <= 0f)
            {
                return;
            }

            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, lineOpacity);
            // Lines are 18% of the screen width and sit in 12 evenly spaced rows, alternating
            // between the left and right edges. At 1080 pixels high, row 0 is at y = 45 on the
            // left and row 1 at y = 135 on the right.
            float length = Screen.width * SpeedLineLength;
            for (int index = 0; index < SpeedLineCount; index++)
            {
                float y = Screen.height * (index + 0.5f) / SpeedLineCount;
                float x = index % 2 == 0 ? 0f : Screen.width - length;
                GUI.DrawTexture(new Rect(x, y, length, 2f), Texture2D.whiteTexture);
            }
            // GUI.color is restored so that later OnGUI drawing is not tinted by the line opacity.
            GUI.color = previous;
        }
    }
}
