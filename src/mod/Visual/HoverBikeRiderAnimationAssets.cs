/*
 * Provides the rider's pose clips and calibration, and keeps a pose driver attached to the current
 * rider's animator. HoverBikeRiderAnimationAssets holds static state: the JSON calibration loads
 * on every side, while the protected rider bundle and its male and female clips load only when not
 * running as a dedicated server. A HoverBikeRiderAnimationBinding is synced with the current
 * rider; it finds the rider's animator and attaches or reuses a HoverBikeRiderPoseDriver, which
 * samples the chosen clip every LateUpdate. HoverBikeCalibrationData reads a small JSON subset by
 * plain string search into vehicle transforms and per-gender mount poses.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace HoverBikeMod
{
    internal static class HoverBikeRiderAnimationAssets
    {
        /// <summary>
        /// Forward slashes are swapped for the platform separator when the path is built.
        /// </summary>
        private const string CalibrationRelativePath = "Config/HoverBike_FullCalibration.json";
        private const string MaleClipName = "HoverBike_RiderPose";
        private const string FemaleClipName = "HoverBike_RiderPose_Female";

        private static AssetBundle bundle;
        private static AnimationClip maleClip;
        private static AnimationClip femaleClip;
        private static HoverBikeCalibrationData calibration;
        private static bool initialized;

        /// <summary>
        /// The flag is set before any check, so a failed or partial load is not retried until
        /// Shutdown clears it. Problems are logged as warnings and never thrown, so InitMod goes
        /// on.
        /// </summary>
        public static void Initialize(Mod mod)
        {
            if (initialized)
            {
                return;
            }
            initialized = true;

            if (mod == null || string.IsNullOrEmpty(mod.Path))
            {
                return;
            }

            // Calibration loads before the dedicated-server return, so servers have it too.
            LoadCalibration(mod.Path);

            if (GameManager.IsDedicatedServer)
            {
                return;
            }

            try
            {
                // Throws unless the main protected bundle finished setup; the catch below logs
                // that.
                bundle = HoverBikeProtectedAssets.LoadRiderBundle(mod.Path);
                if (bundle == null)
                {
                    Log.Warning("[HBK] Protected rider animation bundle failed to load.");
                    return;
                }

                // Clips are matched by exact, case-sensitive name. If a name appears twice, the
                // later clip wins.
                AnimationClip[] clips = bundle.LoadAllAssets<AnimationClip>() ?? new AnimationClip[0];
                for (int index = 0; index < clips.Length; index++)
                {
                    AnimationClip candidate = clips[index];
                    if (candidate == null)
                    {
                        continue;
                    }
                    if (string.Equals(candidate.name, MaleClipName, StringComparison.Ordinal))
                    {
                        maleClip = candidate;
                    }
                    else if (string.Equals(candidate.name, FemaleClipName, StringComparison.Ordinal))
                    {
                        femaleClip = candidate;
                    }
                }

                // An incomplete bundle stays loaded, and whichever clip was found still works
                // through TryGetClip.
                if (maleClip == null || femaleClip == null)
                {
                    Log.Warning("[HBK] Rider animation bundle is incomplete; male=" + (maleClip != null) + " female=" + (femaleClip != null) + ".");
                    return;
                }

                HoverBikeDiagnostics.Trace("[HBK] Rider animation bundle loaded; male=" + maleClip.name + " female=" + femaleClip.name + ".");
            }
            catch (Exception exception)
            {
                Log.Warning("[HBK] Rider animation bundle load exception: " + exception);
                // Clears the clip fields so TryGetClip reports false for both genders.
                bundle = null;
                maleClip = null;
                femaleClip = null;
            }
        }

        /// <summary>
        /// The fields are cleared before Unload, and the reset flag lets Initialize run again.
        /// </summary>
        public static void Shutdown()
        {
            AssetBundle loadedBundle = bundle;
            bundle = null;
            maleClip = null;
            femaleClip = null;
            calibration = null;
            initialized = false;
            if (loadedBundle != null)
            {
                loadedBundle.Unload(true);
            }
        }

        /// <summary>
        /// Returns false while the clip for that gender is missing, for example on a dedicated
        /// server.
        /// </summary>
        public static bool TryGetClip(bool isMale, out AnimationClip clip)
        {
            clip = isMale ? maleClip : femaleClip;
            return clip != null;
        }

        /// <summary>
        /// Returns false when the file was missing, rejected or threw while loading.
        /// </summary>
        public static bool TryGetCalibration(out HoverBikeCalibrationData value)
        {
            value = calibration;
            return value != null;
        }

        private static void LoadCalibration(string modPath)
        {
            string path = Path.Combine(modPath, CalibrationRelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                Log.Warning("[HBK] Full calibration file missing: " + path);
                return;
            }

            try
            {
                string error;
                // TryParse writes straight into the static field.
                if (!HoverBikeCalibrationData.TryParse(File.ReadAllText(path), out calibration, out error))
                {
                    calibration = null;
                    Log.Warning("[HBK] Full calibration rejected: " + error + ".");
                    return;
                }
                HoverBikeDiagnostics.Trace("[HBK] Full calibration loaded: " + HoverBikeCalibrationData.Schema + ".");
            }
            catch (Exception exception)
            {
                calibration = null;
                // Only the exception type name is logged, not the message.
                Log.Warning("[HBK] Full calibration load exception: " + exception.GetType().Name + ".");
            }
        }
    }

    internal sealed class HoverBikeRiderAnimationBinding
    {
        /// <summary>
        /// Seconds of real time, measured with Time.realtimeSinceStartup.
        /// </summary>
        private const float AnimatorRetryDelay = 0.25f;

        private EntityAlive rider;
        private Animator boundAnimator;
        private AnimationClip boundClip;
        private HoverBikeRiderPoseDriver driver;
        private float nextAnimatorRetryTime;

        /// <summary>
        /// Accepts null to mean no rider. A new rider releases the old driver first.
        /// </summary>
        public void Sync(EntityAlive currentRider)
        {
            if (!ReferenceEquals(rider, currentRider))
            {
                ReleaseDriver();
                rider = currentRider;
                nextAnimatorRetryTime = 0f;
            }

            if (rider == null || GameManager.IsDedicatedServer)
            {
                return;
            }

            AnimationClip selectedClip;
            if (!HoverBikeRiderAnimationAssets.TryGetClip(rider.IsMale, out selectedClip))
            {
                return;
            }

            Animator animator = ResolveAnimator(rider);
            if (animator == null)
            {
                // The animator lookup still runs on every call; this delay only holds back binding
                // once an animator appears.
                nextAnimatorRetryTime = Time.realtimeSinceStartup + AnimatorRetryDelay;
                return;
            }

            // Checked before the retry gate, so a driver that is already correct is left alone.
            if (driver != null && driver.IsConfigured(animator, selectedClip, rider.entityId))
            {
                return;
            }
            if (Time.realtimeSinceStartup < nextAnimatorRetryTime)
            {
                return;
            }

            // A driver on the same animator is reconfigured in place, for example after a clip
            // change.
            if (driver != null && boundAnimator != animator)
            {
                ReleaseDriver();
            }
            // Reuses an existing component, since DisallowMultipleComponent allows only one on the
            // object.
            HoverBikeRiderPoseDriver newDriver = animator.GetComponent<HoverBikeRiderPoseDriver>();
            if (newDriver == null)
            {
                newDriver = animator.gameObject.AddComponent<HoverBikeRiderPoseDriver>();
            }

            newDriver.Configure(animator, selectedClip, rider.entityId);
            driver = newDriver;
            boundAnimator = animator;
            boundClip = selectedClip;
            nextAnimatorRetryTime = 0f;
            HoverBikeDiagnostics.Trace("[HBK] RiderPose driver bound entity=" + rider.entityId + " gender=" + (rider.IsMale ? "male" : "female") + " clip=" + selectedClip.name + ".");
        }

        public void Clear()
        {
            ReleaseDriver();
            rider = null;
            nextAnimatorRetryTime = 0f;
        }

        /// <summary>
        /// The animator is written out even when the result is false; use it only when the method
        /// returns true.
        /// </summary>
        public bool TryGetBoundAnimator(EntityAlive currentRider, out Animator animator)
        {
            animator = boundAnimator;
            return ReferenceEquals(rider, currentRider) &&
                driver != null &&
                driver.IsConfigured(boundAnimator, boundClip, rider.entityId);
        }

        /// <summary>
        /// The driver ignores the release if another entity now owns it.
        /// </summary>
        private void ReleaseDriver()
        {
            if (driver != null && rider != null)
            {
                driver.Release(rider.entityId);
            }
            driver = null;
            boundAnimator = null;
            boundClip = null;
        }

        /// <summary>
        /// Returns null when the model or avatar controller is missing, which makes Sync schedule a
        /// retry.
        /// </summary>
        private static Animator ResolveAnimator(EntityAlive entity)
        {
            if (entity.emodel == null || entity.emodel.avatarController == null)
            {
                return null;
            }
            return entity.emodel.avatarController.GetAnimator();
        }
    }

    internal sealed class HoverBikeCalibrationData
    {
        public const string Schema = "hoverbike-full-calibration-v1";

        public Vector3 VehicleVisualPosition;
        public Quaternion VehicleVisualRotation;
        public Vector3 VehicleVisualScale;
        public Vector3 BodyLocalPosition;
        public Quaternion BodyLocalRotation;
        public Vector3 BodyLocalScale;
        public Vector3 MaleMountPosition;
        public Quaternion MaleMountRotation;
        public Vector3 FemaleMountPosition;
        public Quaternion FemaleMountRotation;

        /// <summary>
        /// The rotation is given back as Unity Euler angles in degrees.
        /// </summary>
        public void GetMount(bool isMale, out Vector3 position, out Vector3 eulerAngles)
        {
            position = isMale ? MaleMountPosition : FemaleMountPosition;
            Quaternion rotation = isMale ? MaleMountRotation : FemaleMountRotation;
            eulerAngles = rotation.eulerAngles;
        }

        /// <summary>
        /// Stops at the first problem with a short message; calibration stays null on any failure.
        /// </summary>
        public static bool TryParse(string json, out HoverBikeCalibrationData calibration, out string error)
        {
            calibration = null;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "file is empty";
                return false;
            }

            string schema;
            // The schema must match exactly, including case.
            if (!TryReadString(json, "schema", out schema) || schema != Schema)
            {
                error = "schema is missing or unsupported";
                return false;
            }

            float[] vehiclePosition;
            float[] vehicleRotation;
            float[] vehicleScale;
            float[] bodyPosition;
            float[] bodyRotation;
            float[] bodyScale;
            float[] malePosition;
            float[] maleRotation;
            float[] femalePosition;
            float[] femaleRotation;
            // Positions and scales need three numbers; rotations need four.
            if (!TryReadArray(json, "vehicleVisualPosition", 3, out vehiclePosition) ||
                !TryReadArray(json, "vehicleVisualRotation", 4, out vehicleRotation) ||
                !TryReadArray(json, "vehicleVisualScale", 3, out vehicleScale) ||
                !TryReadArray(json, "bodyLocalPosition", 3, out bodyPosition) ||
                !TryReadArray(json, "bodyLocalRotation", 4, out bodyRotation) ||
                !TryReadArray(json, "bodyLocalScale", 3, out bodyScale) ||
                !TryReadArray(json, "maleMountPosition", 3, out malePosition) ||
                !TryReadArray(json, "maleMountRotation", 4, out maleRotation) ||
                !TryReadArray(json, "femaleMountPosition", 3, out femalePosition) ||
                !TryReadArray(json, "femaleMountRotation", 4, out femaleRotation))
            {
                error = "one or more required numeric arrays are missing or invalid";
                return false;
            }

            var parsed = new HoverBikeCalibrationData
            {
                VehicleVisualPosition = ToVector3(vehiclePosition),
                VehicleVisualRotation = ToQuaternion(vehicleRotation),
                VehicleVisualScale = ToVector3(vehicleScale),
                BodyLocalPosition = ToVector3(bodyPosition),
                BodyLocalRotation = ToQuaternion(bodyRotation),
                BodyLocalScale = ToVector3(bodyScale),
                MaleMountPosition = ToVector3(malePosition),
                MaleMountRotation = ToQuaternion(maleRotation),
                FemaleMountPosition = ToVector3(femalePosition),
                FemaleMountRotation = ToQuaternion(femaleRotation)
            };

            // Only the scales are checked here; quaternions are already normalised, and positions
            // may hold any finite value.
            if (!IsUsableScale(parsed.VehicleVisualScale) || !IsUsableScale(parsed.BodyLocalScale))
            {
                error = "vehicle scale contains a zero or non-finite component";
                return false;
            }

            calibration = parsed;
            return true;
        }

        /// <summary>
        /// Takes the first quoted key anywhere in the text, then the next colon and the next pair
        /// of double quotes. Example: "schema": "abc" gives abc.
        /// </summary>
        private static bool TryReadString(string json, string key, out string value)
        {
            value = string.Empty;
            int keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return false;
            }
            int colon = json.IndexOf(':', keyIndex);
            int first = colon < 0 ? -1 : json.IndexOf('"', colon + 1);
            int last = first < 0 ? -1 : json.IndexOf('"', first + 1);
            if (first < 0 || last < 0)
            {
                return false;
            }
            value = json.Substring(first + 1, last - first - 1);
            return true;
        }

        private static bool TryReadArray(string json, string key, int expectedCount, out float[] values)
        {
            values = null;
            int keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return false;
            }
            // The first "[" after the key is used. Example: [1, 2.5, -3] splits into three pieces
            // parsed with the invariant culture, so a comma is never read as a decimal point. An
            // empty [] gives one empty piece, which fails to parse.
            int first = json.IndexOf('[', keyIndex);
            int last = first < 0 ? -1 : json.IndexOf(']', first + 1);
            if (first < 0 || last < 0)
            {
                return false;
            }

            string[] pieces = json.Substring(first + 1, last - first - 1).Split(',');
            if (pieces.Length != expectedCount)
            {
                return false;
            }
            var parsed = new float[expectedCount];
            for (int index = 0; index < pieces.Length; index++)
            {
                if (!float.TryParse(pieces[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed[index]) ||
                    float.IsNaN(parsed[index]) ||
                    float.IsInfinity(parsed[index]))
                {
                    return false;
                }
            }
            values = parsed;
            return true;
        }

        private static Vector3 ToVector3(float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }

        private static Quaternion ToQuaternion(float[] values)
        {
            // Normalised to unit length. Example: (0, 0, 0, 2) becomes (0, 0, 0, 1). A length of
            // 0.0001 or less gives identity.
            Quaternion result = new Quaternion(values[0], values[1], values[2], values[3]);
            float length = Mathf.Sqrt(result.x * result.x + result.y * result.y + result.z * result.z + result.w * result.w);
            if (!(length > 0.0001f))
            {
                return Quaternion.identity;
            }
            return new Quaternion(result.x / length, result.y / length, result.z / length, result.w / length);
        }

        private static bool IsUsableScale(Vector3 scale)
        {
            return IsFiniteNonZero(scale.x) && IsFiniteNonZero(scale.y) && IsFiniteNonZero(scale.z);
        }

        private static bool IsFiniteNonZero(float value)
        {
            // Treats magnitudes of 0.0001 or less as zero.
            return !float.IsNaN(value) && !float.IsInfinity(value) && Mathf.Abs(value) > 0.0001f;
        }
    }

    /// <summary>
    /// The high execution order places this LateUpdate after components that use the default order.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    [DisallowMultipleComponent]
    public sealed class HoverBikeRiderPoseDriver : MonoBehaviour
    {
        private Animator targetAnimator;
        private AnimationClip poseClip;
        /// <summary>
        /// -1 means no entity owns the driver.
        /// </summary>
        private int ownerEntityId = -1;

        public int OwnerEntityId
        {
            get { return ownerEntityId; }
        }

        /// <summary>
        /// Includes enabled, so a driver that disabled itself counts as unconfigured and Sync sets
        /// it up again.
        /// </summary>
        public bool IsConfigured(Animator animator, AnimationClip clip, int entityId)
        {
            return enabled &&
                targetAnimator == animator &&
                poseClip == clip &&
                ownerEntityId == entityId;
        }

        public void Configure(Animator animator, AnimationClip clip, int entityId)
        {
            targetAnimator = animator;
            poseClip = clip;
            ownerEntityId = entityId;
            // The component runs only when both the animator and the clip are present.
            enabled = targetAnimator != null && poseClip != null;
        }

        public void Release(int entityId)
        {
            // A stale binding cannot disable a driver that a newer rider has claimed.
            if (ownerEntityId != entityId)
            {
                return;
            }
            enabled = false;
            targetAnimator = null;
            poseClip = null;
            ownerEntityId = -1;
        }

        private void LateUpdate()
        {
            // Unity's null check is also true for destroyed objects, so the driver switches itself
            // off once its targets are gone.
            if (targetAnimator == null || poseClip == null)
            {
                enabled = false;
                return;
            }

            // Sample after vanilla animator and avatar-controller logic.
            poseClip.SampleAnimation(targetAnimator.gameObject, 0f);
        }
    }
}
