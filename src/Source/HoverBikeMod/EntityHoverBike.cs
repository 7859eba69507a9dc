/*
 * Drives a hovering vehicle entity by replacing wheel physics with downward sphere-cast ground
 * probing and acceleration forces, and keeps its rider, effects, headlight and camera presentation
 * in step. Each fixed tick PhysicsInputMove samples support under five probe points, updates burst
 * timers, an optional forward terrain preview, the target clearance and a dive factor. It then
 * applies either supported lift, drive and attitude, or an unsupported descent with momentum
 * retention. Update runs every frame: it repeats visual calibration and durability sync and, off
 * dedicated servers, feeds effects and speed presentation from state the physics tick leaves
 * behind, such as lastPhysicsSupported and climbBurstRemaining. Init must run first, because it
 * reads tuning, builds layer masks and resolves probes, and without every probe the physics tick
 * does nothing.
 */
using UnityEngine;

namespace HoverBikeMod
{
    [UnityEngine.Scripting.Preserve]
    public sealed class EntityHoverBike : EntityDriveable
    {
        /// <summary>
        /// Child paths under the physics root, resolved by index into probeTransforms. Index 0 must
        /// stay the centre path: FindLeadingProbePair starts at index 1, so the first entry is
        /// never picked as a leading probe for terrain preview.
        /// </summary>
        private static readonly string[] ProbePaths =
        {
            "Probes/ProbeCenter",
            "Probes/ProbeFrontLeft",
            "Probes/ProbeFrontRight",
            "Probes/ProbeRearLeft",
            "Probes/ProbeRearRight"
        };

        /// <summary>
        /// Must equal the length of ProbePaths; it sizes probeTransforms, bounds every probe loop,
        /// and is the upper clamp for minimumSupportHits in ReadSettings.
        /// </summary>
        private const int ProbeCount = 5;

        private readonly Transform[] probeTransforms = new Transform[ProbeCount];
        /// <summary>
        /// Shared scratch buffer for every sphere cast, support and preview alike. The
        /// non-allocating casts write at most eight hits into it, so further hits along one cast
        /// are dropped. Each caller reads only the returned count, and the next cast overwrites the
        /// contents.
        /// </summary>
        private readonly RaycastHit[] probeHits = new RaycastHit[8];
        private readonly HoverBikeRiderAnimationBinding riderAnimationBinding = new HoverBikeRiderAnimationBinding();
        private readonly HoverBikeEffectsController effectsController = new HoverBikeEffectsController();
        private readonly HoverBikeHeadlightController headlightController = new HoverBikeHeadlightController();

        /// <summary>
        /// Set from the HoverDebug property and gates the detailed traces; the Init and calibration
        /// traces are issued without checking it.
        /// </summary>
        private bool debugLogging;
        private int groundMask;
        private int terrainPreviewMask;
        private float minimumSupportNormalY;
        private float targetClearance;
        private bool probesReady;
        private bool diagnosticStateInitialized;
        private bool lastSupported;
        private bool lastPowered;
        private float nextDiagnosticTime;
        /// <summary>
        /// Rider whose transforms should be traced once the animation binding settles. It is set on
        /// attach to slot 0 and cleared after the trace, on detach and on unload;
        /// riderBindingObserved is the one-frame settle flag that goes with it.
        /// </summary>
        private EntityAlive pendingRiderTransformLog;
        private bool riderBindingObserved;
        /// <summary>
        /// Remembers which visual root instance received calibration, so TryApplyVehicleCalibration
        /// writes the transforms once per instance instead of every frame.
        /// </summary>
        private Transform calibratedVisualRoot;
        private bool vehicleCalibrationApplied;

        /// <summary>
        /// Tuning defaults. ReadSettings passes each of these by reference to the entity class
        /// property parser and then clamps most of them, so the values here are only starting
        /// points. Clearances are in world units and rates in units per second.
        /// </summary>
        private float cruiseClearance = 1.10f;
        private float minimumClearance = 0.75f;
        private float maximumClearance = 3.00f;
        private float landingClearance = 0.60f;
        private float raiseRate = 0.80f;
        private float lowerRate = 1.00f;
        private float returnRate = 0.60f;
        private float landingRate = 1.30f;
        private float probeRadius = 0.16f;
        private float probeDistance = 5.00f;
        private float closestProbeWeight = 0.65f;
        private float maximumSlopeDegrees = 50f;
        /// <summary>
        /// How many of the five probes must each find an acceptable surface before the bike counts
        /// as supported; clamped to 1..ProbeCount.
        /// </summary>
        private int minimumSupportHits = 2;
        private float liftProportionalGain = 14f;
        private float liftDerivativeGain = 6f;
        private float minimumLiftAcceleration = -5f;
        private float maximumLiftAcceleration = 28f;
        private float landingProportionalGain = 18f;
        private float landingDerivativeGain = 7f;
        private float maximumLandingLift = 25f;
        private float terminalDescentSpeed = 3.50f;
        private float unsupportedRecoveryGain = 3.50f;
        private float maximumUnsupportedLift = 16f;
        private float driveResponse = 3.2f;
        private float maximumDriveAcceleration = 9f;
        private float coastDrag = 0.55f;
        private float sideGrip = 4f;
        private float landingPlanarDrag = 2.50f;
        private float uprightStrength = 8f;
        private float uprightDamping = 3.5f;
        private float unsupportedUprightStrength = 3f;
        private float unsupportedUprightDamping = 2f;
        private float maximumYawRate = 1.25f;
        private float yawGain = 5f;
        private float maximumYawAcceleration = 6f;
        
        // Presentation-only banking. The body rotates about its own forward
        // travel axis.
        private float maximumBankAngle = 18.00f;
        private float maximumTurnPitchAngle = 4.50f;
        private float turnPoseResponse = 55f;
        // Must remain small: too much turn-specific lift turns a deliberate
        // descent into apparent hover/float during sharp turns.
        private float maximumTurnLift = 0.18f;
        private float turnLiftResponse = 0.70f;
        private float turnFullEffectSpeed = 6f;
        private float maximumClimbPitchAngle = 3.5f;
        private float maximumDivePitchAngle = 6f;
        // Dive only begins when the measured clearance has actually fallen
        // toward the target and vertical speed is no longer being resisted.
        private float diveActivationClearance = 0.30f;
        private float diveFullClearanceError = 1.50f;
        private float diveActivationDescentSpeed = 0.35f;
        private float diveFullDescentSpeed = 3.00f;
        private float diveSpeedBonus = 5.5f;
        private float diveAccelerationBonus = 4f;
        private float diveResponse = 2.5f;
        private float terrainPreviewMinimumSpeed = 3f;
        private float terrainPreviewBaseDistance = 0.75f;
        private float terrainPreviewSeconds = 0.30f;
        private float terrainPreviewMaximumDistance = 5.50f;
        private float terrainPreviewNearFactor = 0.5f;
        // Keep the preview origin safely above the vehicle so terrain rising
        // toward us can still be reached by its downward support probes.
        private float terrainPreviewOriginLift = 2.5f;
        private float terrainPreviewClearanceGain = 0.85f;
        private float terrainPreviewMaximumClearanceBoost = 1.35f;
        private float terrainPreviewLiftGain = 0.55f;
        private float terrainPreviewMaximumLift = 14f;
        // Ease banking/pitch into a pre-rise.
        private float terrainPreviewAttitudeBlend = 0.45f;
        /// <summary>
        /// Passed with the measured clearance and maximumClearanceBarrierLift to the barrier
        /// computation in ApplySupportedLift, whose result is added to powered lift. ReadSettings
        /// keeps it between 0.2 and minimumClearance.
        /// </summary>
        private float safetyClearance = 0.65f;
        private float maximumClearanceBarrierLift = 55f;
        /// <summary>
        /// Timing for airborne momentum retention: both go to the retention computation together
        /// with the elapsed airborne time, and a zero or negative result ends retention. Each is
        /// clamped to 0..6 seconds.
        /// </summary>
        private float ballisticMomentumHoldSeconds = 2.25f;
        private float ballisticMomentumReleaseSeconds = 1.50f;
        private float turboFovBoost = 11.00f;
        private float turboFovAttackSeconds = 0.12f;
        private float turboFovReleaseSeconds = 0.35f;
        private float turboSpeedLineOpacity = 0.13f;
        /// <summary>
        /// Forward and climb bursts are edge-triggered timed boosts whose cooldown starts together
        /// with the duration; ReadSettings keeps each cooldown at least as long as its duration.
        /// </summary>
        private float forwardBurstDuration = 1.00f;
        private float forwardBurstCooldown = 2.00f;
        private float forwardBurstAccelerationMultiplier = 2.00f;
        private float forwardBurstSpeedFraction = 0.96f;
        private float climbBurstDuration = 0.65f;
        private float climbBurstCooldown = 2.00f;
        private float climbBurstClearanceStep = 0.70f;
        private float climbBurstAcceleration = 6.50f;
        // Module compatibility is resolved through vehicle mod tags.
        private static readonly FastTags<TagGroup.Global> LiftModuleTags =
            FastTags<TagGroup.Global>.Parse("hbkLift");
        private static readonly FastTags<TagGroup.Global> HighLiftModuleTags =
            FastTags<TagGroup.Global>.Parse("hbkHighLift");
        private static readonly FastTags<TagGroup.Global> SteeringModuleTags =
            FastTags<TagGroup.Global>.Parse("hbkSteering");
        /// <summary>
        /// Module effects keyed on the tags above. With the high-lift module the effective maximum
        /// clearance is replaced outright instead of being raised by the lift bonus, and both the
        /// climb burst step and the climb burst acceleration are multiplied.
        /// </summary>
        private float liftModuleClearanceBonus = 1.25f;
        private float highLiftModuleMaximumClearance = 20.00f;
        private float highLiftModuleClimbBurstMultiplier = 2.00f;
        private float steeringModuleMultiplier = 1.18f;

        // Physics-managed runtime state.
        private float currentBankAngle;
        /// <summary>
        /// Pose and lift offsets that UpdateTurnPose eases toward their targets each tick.
        /// ApplyAttitude reads the angles in degrees, and ApplySupportedLift adds currentTurnLift
        /// to the desired clearance.
        /// </summary>
        private float currentTurnPitchAngle;
        private float currentTurnLift;
        private float currentDiveFactor;
        private bool turnDiagnosticActive;
        /// <summary>
        /// Last traced flight mode, as computed in UpdateDiveState: 1 for climb, -1 for dive, 0 for
        /// level. It is used only to detect changes for tracing.
        /// </summary>
        private int flightDiagnosticMode;
        private bool terrainPreviewDiagnosticActive;
        private bool ballisticDiagnosticActive;
        private bool ballisticMomentumActive;
        /// <summary>
        /// Seconds spent airborne under retention, and the horizontal speed ceiling captured on the
        /// first retained tick. ResetBallisticMomentum sets both back to zero.
        /// </summary>
        private float ballisticMomentumElapsed;
        private float ballisticVelocityLimit;
        private bool lastPhysicsSupported;
        /// <summary>
        /// Burst timers count down in UpdateInputBursts by the physics step and floor at zero. A
        /// positive remaining value marks the burst as active for drive, lift and effects.
        /// </summary>
        private float forwardBurstRemaining;
        private float forwardBurstCooldownRemaining;
        private float climbBurstRemaining;
        private float climbBurstCooldownRemaining;
        private bool previousForwardBurstInput;
        private bool previousClimbBurstInput;

        // Client-side presentation has no physics ownership.
        private HoverBikeSpeedPresentation speedPresentation;

        /// <summary>
        /// Reads tuning, derives the slope threshold, builds masks and resolves probes, in that
        /// order. ReadSettings must come first because cruiseClearance, maximumSlopeDegrees and the
        /// probe values are clamped there. A missing probe leaves probesReady false, and because
        /// this is the only place in the class that sets it, PhysicsInputMove then stays a no-op
        /// for this entity.
        /// </summary>
        public override void Init(
            int _entityClass,
            EntityInstanceAssets _assets,
            EModelInstanceAssets _eModelAssets)
        {
            base.Init(_entityClass, _assets, _eModelAssets);

            ReadSettings(EntityClass.list[_entityClass].Properties);
            targetClearance = cruiseClearance;
            // Converts the slope limit to the minimum normal Y a surface may have. With the
            // default 50 degrees, cos(50°) ≈ 0.643, so a hit normal tilted more than 50° from
            // vertical fails the slope check. The 5..75 degree clamp keeps this between about
            // 0.259 and 0.996.
            minimumSupportNormalY = Mathf.Cos(maximumSlopeDegrees * Mathf.Deg2Rad);
            groundMask = BuildGroundMask();
            terrainPreviewMask = BuildTerrainPreviewMask(groundMask);
            probesReady = ResolveProbes();
            // Disabled wheel colliders make no contacts, which leaves the lift and drive forces in
            // this class to carry the body.
            DisablePrefabWheelColliders();
            TryApplyVehicleCalibration();
            SyncDurabilityFromInstalledMods();

            HoverBikeDiagnostics.Trace(
                "[HBK] Init entity=" + entityId +
                " remote=" + isEntityRemote +
                " probes=" + (probesReady ? ProbeCount : 0) +
                " cruise=" + cruiseClearance.ToString("0.00") +
                " max=" + maximumClearance.ToString("0.00") +
                " ccd=" + (vehicleRB != null ? vehicleRB.collisionDetectionMode.ToString() : "missing") +
                " driveForward=nose(-physicsForward)");
        }

        /// <summary>
        /// Runs once per physics step and only on the instance that owns the simulation; remote
        /// copies, kinematic bodies and bikes lacking any probe return at once. The call order
        /// below matters because later steps read what earlier ones write. UpdateInputBursts may
        /// raise targetClearance before UpdateTargetClearance moves it, UpdateDiveState sets
        /// currentDiveFactor before UpdateTurnPose reads it for pitch, and UpdateTurnPose sets the
        /// pose angles and currentTurnLift before lift and attitude read them.
        /// </summary>
        public override void PhysicsInputMove()
        {
            if (vehicleRB == null || isEntityRemote ||
                vehicleRB.isKinematic || !probesReady)
                return;

            // Floors the step at 0.001 s so the rate-based updates below never multiply by zero.
            float deltaTime = Mathf.Max(Time.fixedDeltaTime, 0.001f);
            // Powered means a driver is seated, input exists, the engine runs and the vehicle has
            // health left. Every force path branches on this: unpowered bikes aim for
            // landingClearance with landing gains and planar damping, and get no yaw torque.
            bool powered = hasDriver && movementInput != null &&
                           IsEngineRunning && vehicle != null &&
                           vehicle.GetHealth() > 0;

            // One support sample per tick feeds bursts, preview, target clearance, dive state,
            // lift and attitude, so all of them see the same clearance and normal.
            SupportSample support = SampleSupport();
            UpdateInputBursts(powered, support, deltaTime);
            TerrainPreviewSample terrainPreview = SampleTerrainPreview(powered, support);
            UpdateTargetClearance(powered, support.IsSupported, deltaTime);
            UpdateDiveState(powered, support, deltaTime);

            if (support.IsSupported)
            {
                // Touching support ends any airborne momentum window, so the next take-off starts
                // a fresh one.
                ResetBallisticMomentum();
                // Strafe input doubles as steering. It is zeroed when unpowered, so the turn pose
                // and yaw have no steering to follow.
                float steeringInput = powered ? Mathf.Clamp(movementInput.moveStrafe, -1f, 1f) : 0f;
                // The support normal, tilted toward the terrain ahead when a preview hit exists,
                // serves both as the turn-pose plane and as the attitude target, so the two agree.
                Vector3 attitudeUp = ComputeTerrainPreviewAttitudeNormal(support, terrainPreview);
                UpdateTurnPose(attitudeUp, powered, steeringInput, true, deltaTime);
                ApplySupportedLift(support.Clearance, powered, terrainPreview);

                if (powered)
                    ApplySupportedDrive(support.Normal, deltaTime);
                else
                {
                    // Unpowered and supported: drive outputs are zeroed and planar velocity is
                    // damped, so the bike settles instead of coasting.
                    ClearDriveTelemetry(deltaTime);
                    ApplyLandingPlanarDamping(support.Normal);
                }

                ApplyAttitude(
                    attitudeUp,
                    steeringInput,
                    powered,
                    uprightStrength,
                    uprightDamping);
            }
            else
            {
                // Airborne: the pose is computed about world up with zero steering and climb pitch
                // disallowed. ApplyAttitude then uses the weaker unsupported gains and skips yaw
                // because allowSteering is false.
                UpdateTurnPose(Vector3.up, powered, 0f, false, deltaTime);
                ClearDriveTelemetry(deltaTime);
                // Retention must run while lastPhysicsSupported still holds the previous tick's
                // value, which is why that field is only written at the end of this method.
                ApplyBallisticMomentumRetention(powered, deltaTime);
                ApplyUnsupportedDescent();
                ApplyAttitude(
                    Vector3.up,
                    0f,
                    false,
                    unsupportedUprightStrength,
                    unsupportedUprightDamping);
            }

            // Read by Update() for visual state. Do not consume this here.
            lastPhysicsSupported = support.IsSupported;
            // Both loggers trace only when debugLogging is on and their tracked state has changed.
            LogTerrainPreviewState(terrainPreview);
            LogStateTransition(powered, support);
        }

        /// <summary>
        /// Per-frame path for every instance, remote copies included. Calibration and durability
        /// sync are repeated every frame and return early when there is nothing to change.
        /// </summary>
        public override void Update()
        {
            base.Update();

            TryApplyVehicleCalibration();
            SyncDurabilityFromInstalledMods();

            // Throughout this class slot 0 is the driver seat. Its rider, or null, is synced to
            // the animation binding every frame.
            EntityAlive rider = GetAttached(0) as EntityAlive;
            riderAnimationBinding.Sync(rider);

            // Visual state lives entirely on clients.
            if (!GameManager.IsDedicatedServer)
            {
                // Visual power mirrors the physics definition but does not require movementInput,
                // so effects can still show when input is null.
                bool effectivePower = hasDriver && IsEngineRunning &&
                                     vehicle != null && vehicle.GetHealth() > 0;
                bool driveInputActive = movementInput != null &&
                                        Mathf.Abs(movementInput.moveForward) > 0.05f;
                float planarSpeed = vehicle != null
                    ? Vector3.ProjectOnPlane(vehicle.CurrentVelocity, Vector3.up).magnitude
                    : 0f;

                // Motion counts as sustained while powered with forward input above 0.05 or planar
                // speed above 0.6, and turbo visuals also need the vehicle's turbo flag. For
                // example, coasting at 0.5 units/s with no input gives no sustained motion and no
                // turbo effects.
                bool sustainedMotion = effectivePower && (driveInputActive || planarSpeed > 0.6f);
                bool visualTurbo = sustainedMotion && vehicle.IsTurbo;

                // Derived from input each frame rather than from the burst timers, and it relies
                // on lastPhysicsSupported written by the physics tick; it stays true for as long
                // as jump is held without down while supported.
                bool newClimbBurst = effectivePower && lastPhysicsSupported &&
                     movementInput != null && movementInput.jump && !movementInput.down;
                // The climb visual stays on for the rest of an active physics burst after the
                // input is released.
                bool visualClimbBurst = newClimbBurst || (effectivePower && climbBurstRemaining > 0f);
                effectsController.Sync(ModelTransform, entityId, effectivePower,
                    sustainedMotion, visualTurbo, visualClimbBurst, newClimbBurst, Time.deltaTime);

                if (vehicle != null)
                    headlightController.Sync(ModelTransform, entityId, IsHeadlightOn, vehicle.EffectLightIntensity);

                // Passing null when unpowered makes SyncSpeedPresentation clear the presentation.
                SyncSpeedPresentation(
                    effectivePower ? GetAttachedPlayerLocal() : null,
                    visualTurbo,
                    planarSpeed);
            }

            TryLogRiderTransforms(rider);
        }

        /// <summary>
        /// Replaces the seat-0 enter position and rotation with calibrated mount values when
        /// calibration data is available; other slots and missing calibration keep the base info.
        /// The male mount is used when no rider is attached yet.
        /// </summary>
        public override AttachedToEntitySlotInfo GetAttachedToInfo(int slotIndex)
        {
            AttachedToEntitySlotInfo info = base.GetAttachedToInfo(slotIndex);
            if (slotIndex != 0)
                return info;

            HoverBikeCalibrationData calibration;
            if (!HoverBikeRiderAnimationAssets.TryGetCalibration(out calibration))
                return info;

            EntityAlive rider = GetAttached(slotIndex) as EntityAlive;
            bool male = rider == null || rider.IsMale;
            calibration.GetMount(male, out info.enterPosition, out info.enterRotation);
            return info;
        }

        /// <summary>
        /// On a seat-0 attach, IK targets are removed from the rider before the animation is bound,
        /// and a transform trace is queued for the settle logic in TryLogRiderTransforms. Other
        /// slots get only the base behaviour.
        /// </summary>
        public override int AttachEntityToSelf(Entity entity, int slot = -1)
        {
            int attachedSlot = base.AttachEntityToSelf(entity, slot);
            if (attachedSlot == 0)
            {
                EntityAlive rider = entity as EntityAlive;
                if (rider != null)
                    rider.RemoveIKTargets();

                riderAnimationBinding.Sync(rider);
                pendingRiderTransformLog = rider;
                riderBindingObserved = false;
            }
            return attachedSlot;
        }

        /// <summary>
        /// A driver detach clears the binding, the speed presentation and any pending trace. The
        /// slot lookup runs before the base call.
        /// </summary>
        public override void DetachEntity(Entity entity)
        {
            if (FindAttachSlot(entity) == 0)
            {
                riderAnimationBinding.Clear();
                ClearSpeedPresentation();
                pendingRiderTransformLog = null;
                riderBindingObserved = false;
            }
            base.DetachEntity(entity);
        }

        /// <summary>
        /// Releases presentation objects and rider state before the base unload. Effects and
        /// headlight are cleared only here, not on detach.
        /// </summary>
        public override void OnEntityUnload()
        {
            effectsController.Clear();
            headlightController.Clear();
            ClearSpeedPresentation();
            riderAnimationBinding.Clear();
            pendingRiderTransformLog = null;
            riderBindingObserved = false;
            base.OnEntityUnload();
        }

        /// <summary>
        /// Emits one detailed transform trace per attach when debugging. It waits for a bound
        /// animator, skips the first frame it sees one and logs on the second; losing the animator
        /// in between restarts the wait. The trace clears pendingRiderTransformLog, so another
        /// trace needs a new attach.
        /// </summary>
        private void TryLogRiderTransforms(EntityAlive rider)
        {
            if (!debugLogging || rider != pendingRiderTransformLog)
                return;

            Animator animator;
            if (!riderAnimationBinding.TryGetBoundAnimator(rider, out animator))
            {
                riderBindingObserved = false;
                return;
            }

            // Let the vanilla attach/detach contexts settle before sampling.
            if (!riderBindingObserved)
            {
                riderBindingObserved = true;
                return;
            }

            // Missing child transforms are tolerated, because DescribeTransform prints "missing"
            // for null.
            Transform origin = animator.transform.Find("Origin");
            Transform hips = origin != null ? origin.Find("Hips") : null;
            Transform body = ModelTransform != null ? ModelTransform.Find("M/HoverBike_Body") : null;
            HoverBikeDiagnostics.Trace(
                "[HBK Debug Session HBK-RIDER-CALIBRATION-0.4.0] hypothesis=full-calibration " +
                "vehicle=" + entityId + " player=" + rider.entityId +
                " gender=" + (rider.IsMale ? "male" : "female") +
                " playerModel=" + DescribeTransform(rider.ModelTransform) +
                " animator=" + DescribeTransform(animator.transform) +
                " origin=" + DescribeTransform(origin) +
                " hips=" + DescribeTransform(hips) +
                " vehicleModel=" + DescribeTransform(ModelTransform) +
                " physics=" + DescribeTransform(PhysicsTransform) +
                " body=" + DescribeTransform(body));
            pendingRiderTransformLog = null;
            riderBindingObserved = false;
        }

        /// <summary>
        /// Applies the calibrated local pose and scale to the visual root "M" and its body child.
        /// It needs calibration data, the model and both transforms; when any is absent it simply
        /// tries again on the next call, since Update calls it every frame.
        /// </summary>
        private void TryApplyVehicleCalibration()
        {
            HoverBikeCalibrationData calibration;
            if (!HoverBikeRiderAnimationAssets.TryGetCalibration(out calibration) ||
                ModelTransform == null)
            {
                return;
            }

            Transform visualRoot = ModelTransform.Find("M");
            Transform body = visualRoot != null ? visualRoot.Find("HoverBike_Body") : null;
            if (visualRoot == null || body == null)
                return;

            // Reapply only when the visual root instance has changed.
            if (vehicleCalibrationApplied && calibratedVisualRoot == visualRoot)
                return;

            // Position and rotation are set together, then scale, root first and body second; the
            // body values are local to the root that has just been updated.
            visualRoot.SetLocalPositionAndRotation(
                calibration.VehicleVisualPosition,
                calibration.VehicleVisualRotation);
            visualRoot.localScale = calibration.VehicleVisualScale;
            body.SetLocalPositionAndRotation(
                calibration.BodyLocalPosition,
                calibration.BodyLocalRotation);
            body.localScale = calibration.BodyLocalScale;
            calibratedVisualRoot = visualRoot;
            vehicleCalibrationApplied = true;

            HoverBikeDiagnostics.Trace(
                "[HBK] Vehicle visual calibration applied entity=" + entityId +
                " visual=" + DescribeTransform(visualRoot) +
                " body=" + DescribeTransform(body) + ".");
        }

        /// <summary>
        /// Description used in traces: the name plus local and world position and Euler angles, or
        /// "missing" for null.
        /// </summary>
        private static string DescribeTransform(Transform transform)
        {
            if (transform == null)
                return "missing";

            return transform.name +
                "{lp=" + FormatVector(transform.localPosition) +
                ",le=" + FormatVector(transform.localEulerAngles) +
                ",wp=" + FormatVector(transform.position) +
                ",we=" + FormatVector(transform.eulerAngles) + "}";
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a period whatever the system locale, so
        /// the comma-separated components stay unambiguous.
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return value.x.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "," +
                   value.y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "," +
                   value.z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Overrides tuning from the entity class properties, then clamps. Order matters:
        /// minimumClearance is fixed first because the maximum, cruise, landing and safety
        /// clearances are bounded by it, and maximumClearance is fixed before probeDistance and the
        /// high-lift maximum. Example: min 0.1, max 0.5 and cruise 2 become min 0.2, max 0.5 and
        /// cruise 0.5.
        /// </summary>
        private void ReadSettings(DynamicProperties properties)
        {
            properties.ParseFloat("HoverCruiseClearance", ref cruiseClearance);
            properties.ParseFloat("HoverMinimumClearance", ref minimumClearance);
            properties.ParseFloat("HoverMaximumClearance", ref maximumClearance);
            properties.ParseFloat("HoverLandingClearance", ref landingClearance);
            properties.ParseFloat("HoverRaiseRate", ref raiseRate);
            properties.ParseFloat("HoverLowerRate", ref lowerRate);
            properties.ParseFloat("HoverReturnRate", ref returnRate);
            properties.ParseFloat("HoverLandingRate", ref landingRate);
            properties.ParseFloat("HoverProbeRadius", ref probeRadius);
            properties.ParseFloat("HoverProbeDistance", ref probeDistance);
            properties.ParseFloat("HoverClosestProbeWeight", ref closestProbeWeight);
            properties.ParseFloat("HoverMaximumSlopeDegrees", ref maximumSlopeDegrees);
            properties.ParseInt("HoverMinimumSupportHits", ref minimumSupportHits);
            properties.ParseFloat("HoverLiftKp", ref liftProportionalGain);
            properties.ParseFloat("HoverLiftKd", ref liftDerivativeGain);
            properties.ParseFloat("HoverMinimumLiftAcceleration", ref minimumLiftAcceleration);
            properties.ParseFloat("HoverMaximumLiftAcceleration", ref maximumLiftAcceleration);
            properties.ParseFloat("HoverLandingKp", ref landingProportionalGain);
            properties.ParseFloat("HoverLandingKd", ref landingDerivativeGain);
            properties.ParseFloat("HoverMaximumLandingLift", ref maximumLandingLift);
            properties.ParseFloat("HoverTerminalDescentSpeed", ref terminalDescentSpeed);
            properties.ParseFloat("HoverUnsupportedRecoveryGain", ref unsupportedRecoveryGain);
            properties.ParseFloat("HoverMaximumUnsupportedLift", ref maximumUnsupportedLift);
            properties.ParseFloat("HoverDriveResponse", ref driveResponse);
            properties.ParseFloat("HoverMaximumDriveAcceleration", ref maximumDriveAcceleration);
            properties.ParseFloat("HoverCoastDrag", ref coastDrag);
            properties.ParseFloat("HoverSideGrip", ref sideGrip);
            properties.ParseFloat("HoverLandingPlanarDrag", ref landingPlanarDrag);
            properties.ParseFloat("HoverUprightStrength", ref uprightStrength);
            properties.ParseFloat("HoverUprightDamping", ref uprightDamping);
            properties.ParseFloat("HoverUnsupportedUprightStrength", ref unsupportedUprightStrength);
            properties.ParseFloat("HoverUnsupportedUprightDamping", ref unsupportedUprightDamping);
            properties.ParseFloat("HoverMaximumYawRate", ref maximumYawRate);
            properties.ParseFloat("HoverYawGain", ref yawGain);
            properties.ParseFloat("HoverMaximumYawAcceleration", ref maximumYawAcceleration);
            properties.ParseFloat("HoverMaximumBankAngle", ref maximumBankAngle);
            properties.ParseFloat("HoverMaximumTurnPitchAngle", ref maximumTurnPitchAngle);
            properties.ParseFloat("HoverTurnPoseResponse", ref turnPoseResponse);
            properties.ParseFloat("HoverMaximumTurnLift", ref maximumTurnLift);
            properties.ParseFloat("HoverTurnLiftResponse", ref turnLiftResponse);
            properties.ParseFloat("HoverTurnFullEffectSpeed", ref turnFullEffectSpeed);
            properties.ParseFloat("HoverMaximumClimbPitchAngle", ref maximumClimbPitchAngle);
            properties.ParseFloat("HoverMaximumDivePitchAngle", ref maximumDivePitchAngle);
            properties.ParseFloat("HoverDiveActivationClearance", ref diveActivationClearance);
            properties.ParseFloat("HoverDiveFullClearanceError", ref diveFullClearanceError);
            properties.ParseFloat("HoverDiveActivationDescentSpeed", ref diveActivationDescentSpeed);
            properties.ParseFloat("HoverDiveFullDescentSpeed", ref diveFullDescentSpeed);
            properties.ParseFloat("HoverDiveSpeedBonus", ref diveSpeedBonus);
            properties.ParseFloat("HoverDiveAccelerationBonus", ref diveAccelerationBonus);
            properties.ParseFloat("HoverDiveResponse", ref diveResponse);
            properties.ParseFloat("HoverTerrainPreviewMinimumSpeed", ref terrainPreviewMinimumSpeed);
            properties.ParseFloat("HoverTerrainPreviewBaseDistance", ref terrainPreviewBaseDistance);
            properties.ParseFloat("HoverTerrainPreviewSeconds", ref terrainPreviewSeconds);
            properties.ParseFloat("HoverTerrainPreviewMaximumDistance", ref terrainPreviewMaximumDistance);
            properties.ParseFloat("HoverTerrainPreviewNearFactor", ref terrainPreviewNearFactor);
            properties.ParseFloat("HoverTerrainPreviewOriginLift", ref terrainPreviewOriginLift);
            properties.ParseFloat("HoverTerrainPreviewClearanceGain", ref terrainPreviewClearanceGain);
            properties.ParseFloat("HoverTerrainPreviewMaximumClearanceBoost", ref terrainPreviewMaximumClearanceBoost);
            properties.ParseFloat("HoverTerrainPreviewLiftGain", ref terrainPreviewLiftGain);
            properties.ParseFloat("HoverTerrainPreviewMaximumLift", ref terrainPreviewMaximumLift);
            properties.ParseFloat("HoverTerrainPreviewAttitudeBlend", ref terrainPreviewAttitudeBlend);
            properties.ParseFloat("HoverSafetyClearance", ref safetyClearance);
            properties.ParseFloat("HoverMaximumClearanceBarrierLift", ref maximumClearanceBarrierLift);
            properties.ParseFloat("HoverBallisticMomentumHoldSeconds", ref ballisticMomentumHoldSeconds);
            properties.ParseFloat("HoverBallisticMomentumReleaseSeconds", ref ballisticMomentumReleaseSeconds);
            properties.ParseFloat("HoverTurboFovBoost", ref turboFovBoost);
            properties.ParseFloat("HoverTurboFovAttackSeconds", ref turboFovAttackSeconds);
            properties.ParseFloat("HoverTurboFovReleaseSeconds", ref turboFovReleaseSeconds);
            properties.ParseFloat("HoverTurboSpeedLineOpacity", ref turboSpeedLineOpacity);
            properties.ParseFloat("HoverForwardBurstDuration", ref forwardBurstDuration);
            properties.ParseFloat("HoverForwardBurstCooldown", ref forwardBurstCooldown);
            properties.ParseFloat("HoverForwardBurstAccelerationMultiplier", ref forwardBurstAccelerationMultiplier);
            properties.ParseFloat("HoverForwardBurstSpeedFraction", ref forwardBurstSpeedFraction);
            properties.ParseFloat("HoverClimbBurstDuration", ref climbBurstDuration);
            properties.ParseFloat("HoverClimbBurstCooldown", ref climbBurstCooldown);
            properties.ParseFloat("HoverClimbBurstClearanceStep", ref climbBurstClearanceStep);
            properties.ParseFloat("HoverClimbBurstAcceleration", ref climbBurstAcceleration);
            properties.ParseFloat("HoverLiftModuleClearanceBonus", ref liftModuleClearanceBonus);
            properties.ParseFloat("HoverHighLiftModuleMaximumClearance", ref highLiftModuleMaximumClearance);
            properties.ParseFloat("HoverHighLiftModuleClimbBurstMultiplier", ref highLiftModuleClimbBurstMultiplier);
            properties.ParseFloat("HoverSteeringModuleMultiplier", ref steeringModuleMultiplier);
            properties.ParseBool("HoverDebug", ref debugLogging);

            minimumClearance = Mathf.Max(0.2f, minimumClearance);
            maximumClearance = Mathf.Max(minimumClearance, maximumClearance);
            cruiseClearance = Mathf.Clamp(cruiseClearance, minimumClearance, maximumClearance);
            landingClearance = Mathf.Clamp(landingClearance, 0.1f, minimumClearance);
            probeRadius = Mathf.Clamp(probeRadius, 0.05f, 0.5f);
            // Support probes must reach at least one unit past the highest hover height. With
            // defaults max(3 + 1, 5) keeps 5; a maximum clearance of 6 would force 7.
            probeDistance = Mathf.Max(maximumClearance + 1f, probeDistance);
            closestProbeWeight = Mathf.Clamp01(closestProbeWeight);
            maximumSlopeDegrees = Mathf.Clamp(maximumSlopeDegrees, 5f, 75f);
            // Requiring more hits than there are probes would make support impossible, hence the
            // upper bound.
            minimumSupportHits = Mathf.Clamp(minimumSupportHits, 1, ProbeCount);
            terminalDescentSpeed = Mathf.Max(0.5f, terminalDescentSpeed);
            maximumBankAngle = Mathf.Clamp(maximumBankAngle, 0f, 35f);
            maximumTurnPitchAngle = Mathf.Clamp(maximumTurnPitchAngle, 0f, 12f);
            turnPoseResponse = Mathf.Max(1f, turnPoseResponse);
            maximumTurnLift = Mathf.Clamp(maximumTurnLift, 0f, 0.5f);
            turnLiftResponse = Mathf.Max(0.05f, turnLiftResponse);
            turnFullEffectSpeed = Mathf.Max(0.5f, turnFullEffectSpeed);
            maximumClimbPitchAngle = Mathf.Clamp(maximumClimbPitchAngle, 0f, 10f);
            maximumDivePitchAngle  = Mathf.Clamp(maximumDivePitchAngle,  0f, 12f);
            diveActivationClearance = Mathf.Max(0f, diveActivationClearance);
            diveFullClearanceError = Mathf.Max(0.1f, diveFullClearanceError);
            diveActivationDescentSpeed = Mathf.Max(0f, diveActivationDescentSpeed);
            // Keeps the full-descent speed at least 0.1 above the activation speed, so the dive
            // ramp never has zero width.
            diveFullDescentSpeed = Mathf.Max(diveActivationDescentSpeed + 0.1f, diveFullDescentSpeed);
            diveSpeedBonus = Mathf.Clamp(diveSpeedBonus, 0f, 12f);
            diveAccelerationBonus = Mathf.Clamp(diveAccelerationBonus, 0f, 10f);
            diveResponse = Mathf.Max(0.1f, diveResponse);
            terrainPreviewMinimumSpeed = Mathf.Max(0.5f, terrainPreviewMinimumSpeed);
            terrainPreviewBaseDistance = Mathf.Clamp(terrainPreviewBaseDistance, 0.25f, 2f);
            terrainPreviewSeconds = Mathf.Clamp(terrainPreviewSeconds, 0.1f, 0.6f);
            terrainPreviewMaximumDistance = Mathf.Max(terrainPreviewBaseDistance, terrainPreviewMaximumDistance);
            terrainPreviewNearFactor = Mathf.Clamp(terrainPreviewNearFactor, 0.25f, 0.75f);
            terrainPreviewOriginLift = Mathf.Clamp(terrainPreviewOriginLift, 0.5f, 4f);
            terrainPreviewClearanceGain = Mathf.Clamp(terrainPreviewClearanceGain, 0f, 1.5f);
            terrainPreviewMaximumClearanceBoost = Mathf.Clamp(terrainPreviewMaximumClearanceBoost, 0f, 2.5f);
            terrainPreviewLiftGain = Mathf.Clamp(terrainPreviewLiftGain, 0f, 1.5f);
            terrainPreviewMaximumLift = Mathf.Clamp(terrainPreviewMaximumLift, 0f, 30f);
            terrainPreviewAttitudeBlend = Mathf.Clamp01(terrainPreviewAttitudeBlend);
            safetyClearance = Mathf.Clamp(safetyClearance, 0.2f, minimumClearance);
            maximumClearanceBarrierLift = Mathf.Clamp(maximumClearanceBarrierLift, 0f, 100f);
            ballisticMomentumHoldSeconds = Mathf.Clamp(ballisticMomentumHoldSeconds, 0f, 6f);
            ballisticMomentumReleaseSeconds = Mathf.Clamp(ballisticMomentumReleaseSeconds, 0f, 6f);
            turboFovBoost = Mathf.Clamp(turboFovBoost, 0f, 15f);
            turboFovAttackSeconds = Mathf.Clamp(turboFovAttackSeconds, 0.05f, 1f);
            turboFovReleaseSeconds = Mathf.Clamp(turboFovReleaseSeconds, 0.05f, 1.5f);
            turboSpeedLineOpacity = Mathf.Clamp(turboSpeedLineOpacity, 0f, 0.25f);
            forwardBurstDuration = Mathf.Clamp(forwardBurstDuration, 0.1f, 2f);
            // Clamping the cooldown to at least the duration means a new burst cannot start while
            // one is still running.
            forwardBurstCooldown = Mathf.Max(forwardBurstDuration, forwardBurstCooldown);
            forwardBurstAccelerationMultiplier = Mathf.Clamp(forwardBurstAccelerationMultiplier, 1f, 3f);
            forwardBurstSpeedFraction = Mathf.Clamp(forwardBurstSpeedFraction, 0.5f, 1f);
            climbBurstDuration = Mathf.Clamp(climbBurstDuration, 0.1f, 1.5f);
            climbBurstCooldown = Mathf.Max(climbBurstDuration, climbBurstCooldown);
            climbBurstClearanceStep = Mathf.Clamp(climbBurstClearanceStep, 0f, 1.5f);
            climbBurstAcceleration = Mathf.Clamp(climbBurstAcceleration, 0f, 15f);
            liftModuleClearanceBonus = Mathf.Clamp(liftModuleClearanceBonus, 0f, 10f);
            // Keeps the high-lift maximum at or above the base maximum;
            // GetEffectiveClearanceIncrease also clamps its result at zero.
            highLiftModuleMaximumClearance = Mathf.Max(maximumClearance, highLiftModuleMaximumClearance);
            highLiftModuleClimbBurstMultiplier = Mathf.Clamp(highLiftModuleClimbBurstMultiplier, 1f, 3f);
            steeringModuleMultiplier = Mathf.Clamp(steeringModuleMultiplier, 1f, 2f);
        }

        /// <summary>
        /// True when any of the given tags is set on the vehicle's mod tags, and false without a
        /// vehicle.
        /// </summary>
        private bool HasVehicleMod(FastTags<TagGroup.Global> tags)
        {
            return vehicle != null && vehicle.ModTags.Test_AnySet(tags);
        }

        /// <summary>
        /// High lift takes precedence over the plain lift module. With defaults: no module gives
        /// 3.00, the lift module gives 3 + 1.25 = 4.25, and high lift gives 20.00 whether or not
        /// the lift module is present.
        /// </summary>
        private float GetEffectiveMaximumClearance()
        {
            if (HasVehicleMod(HighLiftModuleTags))
                return highLiftModuleMaximumClearance;
            return maximumClearance + (HasVehicleMod(LiftModuleTags) ? liftModuleClearanceBonus : 0f);
        }

        /// <summary>
        /// Extends the support reach by however much modules raise the ceiling, keeping the
        /// one-unit margin. With high lift at defaults: 5 + (20 - 3) = 22.
        /// </summary>
        private float GetEffectiveProbeDistance()
        {
            return probeDistance + GetEffectiveClearanceIncrease();
        }

        /// <summary>
        /// The preview look-ahead cap grows by the same module increase.
        /// </summary>
        private float GetEffectiveTerrainPreviewDistance()
        {
            return terrainPreviewMaximumDistance + GetEffectiveClearanceIncrease();
        }

        private float GetEffectiveClearanceIncrease()
        {
            return Mathf.Max(0f, GetEffectiveMaximumClearance() - maximumClearance);
        }

        private float GetEffectiveClimbBurstMultiplier()
        {
            return HasVehicleMod(HighLiftModuleTags) ? highLiftModuleClimbBurstMultiplier : 1f;
        }

        /// <summary>
        /// Vehicle effect multipliers fall back to 1 when the vehicle is missing or reports zero or
        /// less, so an unset value cannot zero out speed or torque.
        /// </summary>
        private float GetVelocityEffectMultiplier()
        {
            return vehicle != null && vehicle.EffectVelocityMaxPer > 0f
                ? vehicle.EffectVelocityMaxPer
                : 1f;
        }

        private float GetMotorTorqueEffectMultiplier()
        {
            return vehicle != null && vehicle.EffectMotorTorquePer > 0f
                ? vehicle.EffectMotorTorquePer
                : 1f;
        }

        private float GetSteeringEffectMultiplier()
        {
            return HasVehicleMod(SteeringModuleTags) ? steeringModuleMultiplier : 1f;
        }

        /// <summary>
        /// Rescales health when installed mods change the maximum, while keeping the damage already
        /// taken. Example: max 500 at health 400 is 100 damage, so a new max of 600 gives 500. The
        /// result is clamped to at least 1, so a drop to max 80 with 100 damage leaves 1 health
        /// rather than zero.
        /// </summary>
        private void SyncDurabilityFromInstalledMods()
        {
            if (vehicle == null || vehicle.itemValue == null)
                return;

            int expectedMax = vehicle.itemValue.MaxUseTimes;
            int previousMax = GetMaxHealth();
            // Non-positive maxima make it return without change, as do equal maxima, so the work
            // is done only once per change.
            if (expectedMax <= 0 || previousMax <= 0 || expectedMax == previousMax)
                return;

            int previousHealth = Health;
            int damage = Mathf.Max(0, previousMax - previousHealth);
            int syncedHealth = Mathf.Clamp(expectedMax - damage, 1, expectedMax);

            Stats.Health.BaseMax = expectedMax;
            Stats.Health.OriginalMax = expectedMax;
            // Only the owning instance writes the rescaled health; remote copies only cap health
            // at the new maximum.
            if (!isEntityRemote)
                Health = syncedHealth;
            else if (Health > expectedMax)
                Health = expectedMax;

            if (debugLogging)
            {
                HoverBikeDiagnostics.Trace(
                    "[HBK Modules 0.5.3] durability entity=" + entityId +
                    " remote=" + isEntityRemote +
                    " max=" + previousMax + "->" + expectedMax +
                    " health=" + previousHealth + "->" + Health +
                    " damagePreserved=" + damage);
            }
        }

        /// <summary>
        /// Looks up every probe and warns about each missing one instead of stopping at the first;
        /// it reports success only when all five resolve.
        /// </summary>
        private bool ResolveProbes()
        {
            if (PhysicsTransform == null)
            {
                Log.Warning("[HBK] Physics root missing for entity " + entityId + "; hover disabled.");
                return false;
            }

            bool complete = true;
            for (int i = 0; i < ProbeCount; i++)
            {
                probeTransforms[i] = PhysicsTransform.Find(ProbePaths[i]);
                if (probeTransforms[i] == null)
                {
                    complete = false;
                    Log.Warning("[HBK] Missing probe '" + ProbePaths[i] + "' for entity " + entityId + ".");
                }
            }
            return complete;
        }

        private void DisablePrefabWheelColliders()
        {
            if (PhysicsTransform == null)
                return;

            var colliders = PhysicsTransform.GetComponentsInChildren<WheelCollider>(true);
            for (int i = 0; i < colliders.Length; i++)
                colliders[i].enabled = false;
        }

        /// <summary>
        /// Support mask built from the named layers. If none of the names resolves, a fixed
        /// fallback mask is used instead.
        /// </summary>
        private static int BuildGroundMask()
        {
            // Explicit search mask: Default | TerrainCollision | Trees | Terrain | Glass.
            int mask = LayerMask.GetMask("Default", "TerrainCollision", "Trees", "Terrain", "Glass");
            if (mask != 0)
                return mask;
            return unchecked((int)0xFECFFFFB);
        }

        /// <summary>
        /// The preview mask is the support mask without trees, so look-ahead ignores tree
        /// colliders. When the names do not resolve, the tree bit is cleared from the fallback if a
        /// Trees layer exists; otherwise the fallback is used unchanged.
        /// </summary>
        private static int BuildTerrainPreviewMask(int fallbackMask)
        {
            int mask = LayerMask.GetMask("Default", "TerrainCollision", "Terrain", "Glass");
            if (mask != 0)
                return mask;

            int treeLayer = LayerMask.NameToLayer("Trees");
            return treeLayer < 0 ? fallbackMask : fallbackMask & ~(1 << treeLayer);
        }

        /// <summary>
        /// Casts a sphere straight down from each probe and keeps, per probe, the nearest hit whose
        /// normal passes the slope test. Each accepted hit contributes its distance, normal and hit
        /// height. Support needs at least minimumSupportHits accepted probes and a non-degenerate
        /// summed normal; otherwise the result is an unsupported sample with zero clearance and an
        /// up normal.
        /// </summary>
        private SupportSample SampleSupport()
        {
            int hitCount = 0;
            float closestDistance = float.MaxValue;
            float distanceSum = 0f;
            Vector3 normalSum = Vector3.zero;
            float highestSupportHitPoint = float.MinValue;

            // Reach is computed once per sample, so a module change takes effect on the next tick.
            float reach = GetEffectiveProbeDistance();
            for (int i = 0; i < ProbeCount; i++)
            {
                int rawHitCount = Physics.SphereCastNonAlloc(
                    probeTransforms[i].position,
                    probeRadius,
                    Vector3.down,
                    probeHits,
                    reach,
                    groundMask,
                    QueryTriggerInteraction.Ignore);

                bool acceptedHit = false;
                RaycastHit acceptedProbeHit = default(RaycastHit);
                float closestAcceptedDistance = float.MaxValue;
                for (int hitIndex = 0; hitIndex < rawHitCount; hitIndex++)
                {
                    RaycastHit candidate = probeHits[hitIndex];
                    if (candidate.collider == null)
                        continue;
                    // Steep hits are skipped rather than ending the search, so a flatter surface
                    // further down the same cast can still be accepted.
                    if (!HoverMath.IsSlopeSupported(candidate.normal.y, minimumSupportNormalY))
                        continue;

                    if (candidate.distance < closestAcceptedDistance)
                    {
                        acceptedProbeHit = candidate;
                        closestAcceptedDistance = candidate.distance;
                        acceptedHit = true;
                    }
                }

                // Only one hit per probe is counted, so the average below is taken over probes,
                // not over raw hits.
                if (acceptedHit)
                {
                    hitCount++;
                    distanceSum += acceptedProbeHit.distance;
                    closestDistance = Mathf.Min(closestDistance, acceptedProbeHit.distance);
                    normalSum += acceptedProbeHit.normal;
                    // Ground height is the highest accepted hit point rather than an average, and
                    // terrain preview measures its rise relative to it.
                    highestSupportHitPoint = Mathf.Max(
                        highestSupportHitPoint,
                        acceptedProbeHit.point.y);
                }
            }

            // The normal check catches accepted normals that cancel out, where normalizing the sum
            // would give no usable direction.
            if (hitCount < minimumSupportHits || normalSum.sqrMagnitude < 0.0001f)
                return new SupportSample(false, 0f, 0f, Vector3.up, hitCount);

            // Clearance blends the mean and the nearest probe distance. Example: hits at 1.0, 1.2
            // and 1.4 average 1.2, and with weight 0.65 the result is 1.2 + (1.0 - 1.2) * 0.65 =
            // 1.07. Weight 1 uses only the nearest probe and weight 0 only the mean. Distances are
            // measured from the probe points.
            float rawClearance = Mathf.Lerp(distanceSum / hitCount, closestDistance, closestProbeWeight);
            return new SupportSample(
                true,
                rawClearance,
                highestSupportHitPoint,
                normalSum.normalized,
                hitCount);
        }

        /// <summary>
        /// Looks ahead for rising ground while powered, supported and driving with input beyond
        /// 0.05. The travel direction follows the sign of forward input, and speed along it must
        /// reach terrainPreviewMinimumSpeed. It then casts from the two leading probes at a near
        /// and a far distance, four casts in all, and keeps the strongest result. If any gate fails
        /// it returns None.
        /// </summary>
        private TerrainPreviewSample SampleTerrainPreview(
            bool powered,
            SupportSample support)
        {
            if (!powered || !support.IsSupported ||
                movementInput == null ||
                Mathf.Abs(movementInput.moveForward) <= 0.05f)
            {
                return TerrainPreviewSample.None;
            }

            Vector3 noseForward = GetNoseForwardOnPlane(Vector3.up);
            Vector3 travelDirection = movementInput.moveForward >= 0f
                ? noseForward
                : -noseForward;
            Vector3 planarVelocity = Vector3.ProjectOnPlane(vehicleRB.velocity, Vector3.up);
            // Motion against the chosen direction counts as zero, so rolling backwards while
            // pressing forward gives no preview.
            float travelSpeed = Mathf.Max(0f, Vector3.Dot(planarVelocity, travelDirection));
            if (travelSpeed < terrainPreviewMinimumSpeed)
                return TerrainPreviewSample.None;

            int firstProbe;
            int secondProbe;
            FindLeadingProbePair(travelDirection, out firstProbe, out secondProbe);
            if (firstProbe < 0 || secondProbe < 0)
                return TerrainPreviewSample.None;

            float lookAhead = HoverMath.ComputeTerrainLookAheadDistance(
                travelSpeed,
                terrainPreviewBaseDistance,
                terrainPreviewSeconds,
                GetEffectiveTerrainPreviewDistance());
            // The near sample sits at a fraction of the far one but never closer than the base
            // distance. Example: far 4.0 with factor 0.5 gives max(0.75, 2.0) = 2.0.
            float nearLookAhead = Mathf.Max(
                terrainPreviewBaseDistance,
                lookAhead * terrainPreviewNearFactor);

            TerrainPreviewSample best = TerrainPreviewSample.None;
            TryAccumulateTerrainPreview(
                probeTransforms[firstProbe],
                travelDirection,
                nearLookAhead,
                travelSpeed,
                support.GroundHeight,
                ref best);
            TryAccumulateTerrainPreview(
                probeTransforms[secondProbe],
                travelDirection,
                nearLookAhead,
                travelSpeed,
                support.GroundHeight,
                ref best);
            TryAccumulateTerrainPreview(
                probeTransforms[firstProbe],
                travelDirection,
                lookAhead,
                travelSpeed,
                support.GroundHeight,
                ref best);
            TryAccumulateTerrainPreview(
                probeTransforms[secondProbe],
                travelDirection,
                lookAhead,
                travelSpeed,
                support.GroundHeight,
                ref best);
            return best;
        }

        /// <summary>
        /// Picks the two probes furthest along the travel direction, measured from the physics
        /// root, by keeping a running top two. Index 0 is skipped, so the centre probe is never
        /// chosen: driving forward yields the front pair and reversing the rear pair. Outputs stay
        /// -1 when fewer than two probes qualify.
        /// </summary>
        private void FindLeadingProbePair(
            Vector3 travelDirection,
            out int first,
            out int second)
        {
            first = -1;
            second = -1;
            float firstDot = float.MinValue;
            float secondDot = float.MinValue;
            Vector3 origin = PhysicsTransform.position;

            for (int i = 1; i < ProbeCount; i++)
            {
                Transform probe = probeTransforms[i];
                if (probe == null)
                    continue;

                float dot = Vector3.Dot(probe.position - origin, travelDirection);
                // A new best demotes the previous best to second place, which keeps the pair
                // ordered.
                if (dot > firstDot)
                {
                    second = first;
                    secondDot = firstDot;
                    first = i;
                    firstDot = dot;
                }
                else if (dot > secondDot)
                {
                    second = i;
                    secondDot = dot;
                }
            }
        }

        /// <summary>
        /// Casts down from a point lifted above and ahead of a leading probe. For the nearest
        /// acceptable hit it turns the ground rise above the current support height into a
        /// clearance boost and a feed-forward lift. The result replaces best when it has more
        /// feed-forward lift, or equal lift and a larger rise.
        /// </summary>
        private void TryAccumulateTerrainPreview(
            Transform leadingProbe,
            Vector3 travelDirection,
            float lookAheadDistance,
            float travelSpeed,
            float currentGroundHeight,
            ref TerrainPreviewSample best)
        {
            if (leadingProbe == null)
                return;

            Vector3 origin = leadingProbe.position +
                             travelDirection * lookAheadDistance +
                             Vector3.up * terrainPreviewOriginLift;
            // Start above the leading probe and extend the cast by the origin
            // lift and the maximum clearance boost.
            float castDistance = GetEffectiveProbeDistance() +
                                 terrainPreviewOriginLift +
                                 terrainPreviewMaximumClearanceBoost;
            // With defaults the cast runs 5 + 2.5 + 1.35 = 8.85 downward from an origin 2.5 above
            // the probe height, so it reaches 6.35 below that height.
            int rawHitCount = Physics.SphereCastNonAlloc(
                origin,
                probeRadius,
                Vector3.down,
                probeHits,
                castDistance,
                terrainPreviewMask,
                QueryTriggerInteraction.Ignore);

            bool acceptedHit = false;
            RaycastHit acceptedProbeHit = default(RaycastHit);
            float closestDistance = float.MaxValue;
            for (int i = 0; i < rawHitCount; i++)
            {
                RaycastHit candidate = probeHits[i];
                if (candidate.collider == null)
                    continue;
                if (!HoverMath.IsSlopeSupported(candidate.normal.y, minimumSupportNormalY))
                    continue;
                if (candidate.distance >= closestDistance)
                    continue;

                acceptedProbeHit = candidate;
                closestDistance = candidate.distance;
                acceptedHit = true;
            }

            if (!acceptedHit)
                return;

            // Only rising ground counts. A rise of 0.01 or less, or any drop, leaves best
            // unchanged.
            float groundRise = Mathf.Max(0f, acceptedProbeHit.point.y - currentGroundHeight);
            if (groundRise <= 0.01f)
                return;

            float clearanceBoost = HoverMath.ComputeTerrainPreviewClearanceBoost(
                currentGroundHeight,
                acceptedProbeHit.point.y,
                terrainPreviewClearanceGain,
                terrainPreviewMaximumClearanceBoost);
            float liftFeedForward = HoverMath.ComputeTerrainPreviewLiftFeedForward(
                groundRise,
                lookAheadDistance,
                travelSpeed,
                terrainPreviewLiftGain,
                terrainPreviewMaximumLift);
            // Mathf.Approximately treats near-equal lifts as a tie, which the larger rise then
            // breaks.
            if (!best.IsValid ||
                liftFeedForward > best.LiftFeedForward ||
                (Mathf.Approximately(liftFeedForward, best.LiftFeedForward) &&
                 groundRise > best.GroundRise))
            {
                best = new TerrainPreviewSample(
                    true,
                    groundRise,
                    lookAheadDistance,
                    clearanceBoost,
                    liftFeedForward,
                    acceptedProbeHit.normal);
            }
        }

        /// <summary>
        /// Ticks the burst timers down, then starts bursts on rising input edges. Losing power,
        /// input or vehicle cancels bursts and cooldowns and clears the edge memory, so a key still
        /// held when power returns counts as a new press.
        /// </summary>
        private void UpdateInputBursts(
            bool powered,
            SupportSample support,
            float deltaTime)
        {
            float dt = Mathf.Max(0f, deltaTime);
            forwardBurstRemaining = Mathf.Max(0f, forwardBurstRemaining - dt);
            forwardBurstCooldownRemaining = Mathf.Max(0f, forwardBurstCooldownRemaining - dt);
            climbBurstRemaining = Mathf.Max(0f, climbBurstRemaining - dt);
            climbBurstCooldownRemaining = Mathf.Max(0f, climbBurstCooldownRemaining - dt);

            if (!powered || movementInput == null || vehicle == null)
            {
                forwardBurstRemaining = 0f;
                forwardBurstCooldownRemaining = 0f;
                climbBurstRemaining = 0f;
                climbBurstCooldownRemaining = 0f;
                previousForwardBurstInput = false;
                previousClimbBurstInput = false;
                return;
            }

            // Forward bursts need support, turbo and forward input. Speed along the nose within
            // the support plane is then checked, together with the cooldown and the speed
            // fraction, against the turbo limit scaled by the velocity effect.
            bool forwardInput = support.IsSupported && vehicle.IsTurbo &&
                                movementInput.moveForward > 0.05f;
            if (forwardInput && !previousForwardBurstInput)
            {
                Vector3 supportNormal = support.Normal.sqrMagnitude > 0.0001f
                    ? support.Normal
                    : Vector3.up;
                Vector3 planarVelocity = Vector3.ProjectOnPlane(vehicleRB.velocity, supportNormal);
                float planarSpeed = Mathf.Max(0f, Vector3.Dot(planarVelocity, GetNoseForwardOnPlane(supportNormal)));
                float effectiveSpeedLimit = vehicle.VelocityMaxTurboForward * GetVelocityEffectMultiplier();
                if (HoverMath.ShouldStartForwardBurst(
                        forwardBurstCooldownRemaining,
                        planarSpeed,
                        effectiveSpeedLimit,
                        forwardBurstSpeedFraction))
                {
                    forwardBurstRemaining = forwardBurstDuration;
                    forwardBurstCooldownRemaining = forwardBurstCooldown;
                    if (debugLogging)
                    {
                        HoverBikeDiagnostics.Trace(
                            "[HBK Burst 0.5.3] entity=" + entityId +
                            " type=forward duration=" + forwardBurstDuration.ToString("0.00") +
                            " cooldown=" + forwardBurstCooldown.ToString("0.00") +
                            " speed=" + planarSpeed.ToString("0.00") + "/" +
                            effectiveSpeedLimit.ToString("0.00"));
                    }
                }
            }

            bool climbBurstInput = support.IsSupported &&
                                   movementInput.jump && !movementInput.down;
            float effectiveMaximumClearance = GetEffectiveMaximumClearance();
            // Climb burst starts on a rising edge of jump without down, once the cooldown has
            // elapsed and while measured clearance is at least 0.05 below the effective ceiling.
            // It raises targetClearance at once using the step times the module multiplier; with
            // high lift at defaults the step is 0.70 * 2 = 1.40.
            if (climbBurstInput && !previousClimbBurstInput &&
                climbBurstCooldownRemaining <= 0f &&
                support.Clearance < effectiveMaximumClearance - 0.05f)
            {
                targetClearance = HoverMath.ComputeClimbBurstTarget(
                    targetClearance,
                    support.Clearance,
                    effectiveMaximumClearance,
                    climbBurstClearanceStep * GetEffectiveClimbBurstMultiplier());
                climbBurstRemaining = climbBurstDuration;
                climbBurstCooldownRemaining = climbBurstCooldown;
                if (debugLogging)
                {
                    HoverBikeDiagnostics.Trace(
                        "[HBK Burst 0.5.3] entity=" + entityId +
                        " type=climb duration=" + climbBurstDuration.ToString("0.00") +
                        " cooldown=" + climbBurstCooldown.ToString("0.00") +
                        " clearance=" + support.Clearance.ToString("0.00") +
                        " target=" + targetClearance.ToString("0.00") + "/" +
                        effectiveMaximumClearance.ToString("0.00"));
                }
            }
            // A burst cannot carry into the air: leaving support zeroes its remaining time, which
            // stops both the extra lift and the climb visual while the cooldown keeps running.
            if (!support.IsSupported)
                climbBurstRemaining = 0f;

            // Edge memory updates on every powered tick, including ticks where the start
            // conditions failed.
            previousForwardBurstInput = forwardInput;
            previousClimbBurstInput = climbBurstInput;
        }

        /// <summary>
        /// Moves the persistent target clearance. Unpowered it heads to landingClearance at
        /// landingRate, airborne it returns toward cruise at returnRate, and supported it follows
        /// jump and down input within the minimum and effective maximum clearance. Example:
        /// unpowered from 1.10 to 0.60 at 1.30 per second takes about 0.38 s.
        /// </summary>
        private void UpdateTargetClearance(bool powered, bool supported, float deltaTime)
        {
            if (!powered)
            {
                targetClearance = Mathf.MoveTowards(targetClearance, landingClearance, landingRate * deltaTime);
                return;
            }

            if (!supported)
            {
                targetClearance = Mathf.MoveTowards(targetClearance, cruiseClearance, returnRate * deltaTime);
                return;
            }

            // A climb-burst target set earlier this tick is the starting value MoveTarget moves
            // from.
            targetClearance = HoverMath.MoveTarget(
                targetClearance,
                movementInput.jump,
                movementInput.down,
                deltaTime,
                cruiseClearance,
                minimumClearance,
                GetEffectiveMaximumClearance(),
                raiseRate,
                lowerRate,
                returnRate);
        }

        /// <summary>
        /// Adds vertical acceleration from a controller on clearance error and vertical speed.
        /// Powered, the desired height is target plus turn lift plus preview boost, capped at the
        /// effective ceiling plus the maximum preview boost, 3 + 1.35 = 4.35 at defaults.
        /// Unpowered, it aims at landingClearance with the landing gains.
        /// </summary>
        private void ApplySupportedLift(
            float measuredClearance,
            bool powered,
            TerrainPreviewSample terrainPreview)
        {
            float verticalSpeed = Vector3.Dot(vehicleRB.velocity, Vector3.up);
            float effectiveMaximumClearance = GetEffectiveMaximumClearance();
            float desiredClearance = powered
                ? Mathf.Min(
                    effectiveMaximumClearance + terrainPreviewMaximumClearanceBoost,
                    targetClearance + currentTurnLift + terrainPreview.ClearanceBoost)
                : landingClearance;

            float proportionalGain = powered ? liftProportionalGain : landingProportionalGain;
            float derivativeGain = powered ? liftDerivativeGain : landingDerivativeGain;
            float maximumLift = powered ? maximumLiftAcceleration : maximumLandingLift;
            // Unpowered, the controller receives zero as its minimum and the landing limits as its
            // maximum, and no extra terms are added afterwards.
            float minimumLift = powered ? minimumLiftAcceleration : 0f;

            float liftAcceleration = HoverMath.ComputeSupportedLift(
                desiredClearance,
                measuredClearance,
                verticalSpeed,
                proportionalGain,
                derivativeGain,
                minimumLift,
                maximumLift);

            if (powered)
            {
                // Preview feed-forward, climb-burst and barrier terms are added after
                // ComputeSupportedLift returns, so the minimum and maximum passed to it do not
                // bound them.
                liftAcceleration += terrainPreview.LiftFeedForward;

                // Burst lift stops once clearance is within 0.05 of the ceiling, matching the
                // start condition in UpdateInputBursts.
                if (climbBurstRemaining > 0f && measuredClearance < effectiveMaximumClearance - 0.05f)
                    liftAcceleration += climbBurstAcceleration * GetEffectiveClimbBurstMultiplier();

                liftAcceleration += HoverMath.ComputeClearanceBarrierAcceleration(
                    measuredClearance,
                    safetyClearance,
                    maximumClearanceBarrierLift);
            }

            // Acceleration mode makes the applied change independent of the body's mass.
            vehicleRB.AddForce(Vector3.up * liftAcceleration, ForceMode.Acceleration);
        }

        /// <summary>
        /// Tilts the attitude target toward the preview hit normal in proportion to the preview's
        /// boost. Example: a boost of 0.675 out of 1.35 gives strength 0.5, so the slerp fraction
        /// is 0.45 * 0.5 = 0.225. Without a valid preview, or with a zero maximum boost that would
        /// make the division meaningless, the support normal is returned.
        /// </summary>
        private Vector3 ComputeTerrainPreviewAttitudeNormal(
            SupportSample support,
            TerrainPreviewSample terrainPreview)
        {
            if (!terrainPreview.IsValid || terrainPreviewMaximumClearanceBoost <= 0f)
                return support.Normal;

            float previewStrength = Mathf.Clamp01(
                terrainPreview.ClearanceBoost / terrainPreviewMaximumClearanceBoost);
            Vector3 blended = Vector3.Slerp(
                support.Normal,
                terrainPreview.Normal,
                terrainPreviewAttitudeBlend * previewStrength);
            return blended.sqrMagnitude > 0.0001f ? blended.normalized : support.Normal;
        }

        /// <summary>
        /// Airborne vertical support: only positive results are applied, so this never pushes the
        /// bike downward.
        /// </summary>
        private void ApplyUnsupportedDescent()
        {
            float verticalSpeed = Vector3.Dot(vehicleRB.velocity, Vector3.up);
            float recoveryAcceleration = HoverMath.ComputeUnsupportedLift(
                verticalSpeed,
                terminalDescentSpeed,
                unsupportedRecoveryGain,
                maximumUnsupportedLift);
            if (recoveryAcceleration > 0f)
                vehicleRB.AddForce(Vector3.up * recoveryAcceleration, ForceMode.Acceleration);
        }

        /// <summary>
        /// Keeps horizontal speed through a jump or drop while forward stays held. Retention can
        /// only begin on the first airborne tick after a supported one, read from
        /// lastPhysicsSupported before this tick overwrites it. Releasing forward, losing power or
        /// retention reaching zero ends it, and it cannot restart until the bike is supported
        /// again. Each tick scales horizontal velocity and raises velocityMax to a window that
        /// decays with retention.
        /// </summary>
        private void ApplyBallisticMomentumRetention(bool powered, float deltaTime)
        {
            // A fresh take-off may retain the horizontal motion already
            // produced during the final supported tick, while forward is held.
            bool maintainForwardIntent = powered && movementInput != null &&
                                         movementInput.moveForward > 0.05f && vehicle != null;
            if (!maintainForwardIntent)
            {
                ResetBallisticMomentum();
                return;
            }

            if (!ballisticMomentumActive)
            {
                if (!lastPhysicsSupported)
                    return;

                ballisticMomentumActive = true;
                ballisticMomentumElapsed = 0f;
            }

            float retention = HoverMath.ComputeBallisticRetention(
                ballisticMomentumElapsed,
                ballisticMomentumHoldSeconds,
                ballisticMomentumReleaseSeconds);
            if (retention <= 0f)
            {
                ResetBallisticMomentum();
                return;
            }

            Vector3 verticalVelocity = Vector3.Project(vehicleRB.velocity, Vector3.up);
            Vector3 horizontalVelocity = vehicleRB.velocity - verticalVelocity;
            // Only horizontal velocity is rescaled; the vertical component is put back unchanged.
            float dragScale = HoverMath.ComputePostDragMomentumScale(vehicle.AirDragVelScale,
                retention);
            horizontalVelocity *= dragScale;
            vehicleRB.velocity = verticalVelocity + horizontalVelocity;

            float velocityEffectMultiplier = GetVelocityEffectMultiplier();
            float configuredBaseLimit = (vehicle.IsTurbo
                ? vehicle.VelocityMaxTurboForward
                : vehicle.VelocityMaxForward) * velocityEffectMultiplier;
            // The ceiling is captured once, on the first retained tick, as the larger of the
            // configured forward limit and the already-rescaled horizontal speed. Example: a limit
            // of 12 and a take-off speed of 15 store 15.
            if (ballisticMomentumElapsed <= 0f)
                ballisticVelocityLimit = Mathf.Max(configuredBaseLimit, horizontalVelocity.magnitude);

            // The window is recomputed every tick from the stored ceiling, the configured limit
            // and the current retention.
            float ballisticVelocityWindow = HoverMath.ComputeBallisticVelocityLimit(
                ballisticVelocityLimit,
                configuredBaseLimit,
                retention);

            // Raising the stored limit permits recovery only within the
            // decaying ballistic window.
            velocityMax = Mathf.Max(velocityMax, ballisticVelocityWindow);
            // Elapsed time advances after use, so the first tick computes retention at zero
            // seconds.
            ballisticMomentumElapsed += Mathf.Max(0f, deltaTime);

            if (debugLogging && !ballisticDiagnosticActive)
            {
                ballisticDiagnosticActive = true;
                HoverBikeDiagnostics.Trace(
                    "[HBK Ballistic 0.5.3] entity=" + entityId +
                    " active=true speed=" +
                    horizontalVelocity.magnitude.ToString("0.00") +
                    " limit=" + ballisticVelocityWindow.ToString("0.00") +
                    " airDrag=" + vehicle.AirDragVelScale.ToString("0.0000"));
            }
        }

        /// <summary>
        /// Clears all retention state. It also runs on every supported tick, and the closing trace
        /// fires only if a retention trace was opened.
        /// </summary>
        private void ResetBallisticMomentum()
        {
            if (debugLogging && ballisticDiagnosticActive)
            {
                HoverBikeDiagnostics.Trace(
                    "[HBK Ballistic 0.5.3] entity=" + entityId + " active=false elapsed=" +
                    ballisticMomentumElapsed.ToString("0.00"));
            }

            ballisticDiagnosticActive = false;
            ballisticMomentumActive = false;
            ballisticMomentumElapsed = 0f;
            ballisticVelocityLimit = 0f;
        }

        /// <summary>
        /// Eases currentDiveFactor toward a target that is non-zero only while powered, moving
        /// forward, and neither climbing nor commanding descent with down; when airborne, cruise
        /// clearance stands in for the measured clearance. The factor moves at diveResponse per
        /// second: 2.5 at a 0.02 s step changes it by 0.05 per tick, so 0 to 1 takes 0.4 s.
        /// </summary>
        private void UpdateDiveState(bool powered, SupportSample support, float deltaTime)
        {
            bool climbing = powered && support.IsSupported &&
                            movementInput != null && movementInput.jump && !movementInput.down;
            bool diveCommanded = powered && movementInput != null &&
                                 movementInput.down && !movementInput.jump;
            float targetFactor = 0f;

            float verticalSpeed = Vector3.Dot(vehicleRB.velocity, Vector3.up);
            if (powered && movementInput != null && !climbing && !diveCommanded &&
                movementInput.moveForward > 0.05f)
            {
                targetFactor = HoverMath.ComputeDiveFactor(
                    support.IsSupported ? support.Clearance : cruiseClearance,
                    targetClearance,
                    cruiseClearance,
                    verticalSpeed,
                    diveActivationClearance,
                    diveFullClearanceError,
                    diveActivationDescentSpeed,
                    diveFullDescentSpeed);
            }

            currentDiveFactor = Mathf.MoveTowards(currentDiveFactor, targetFactor,
                diveResponse * deltaTime);
            // Mode for tracing: climbing takes priority, and otherwise a dive factor above 0.05
            // counts as dive.
            int mode = climbing ? 1 : currentDiveFactor > 0.05f ? -1 : 0;
            if (debugLogging && mode != flightDiagnosticMode)
            {
                flightDiagnosticMode = mode;
                HoverBikeDiagnostics.Trace(
                    "[HBK Flight 0.5.3] entity=" + entityId +
                    " mode=" + (mode > 0 ? "climb" : mode < 0 ? "dive" : "level") +
                    " supported=" + support.IsSupported.ToString() +
                    " clearance=" + support.Clearance.ToString("0.00") +
                    " target=" + targetClearance.ToString("0.00") +
                    " vy=" + verticalSpeed.ToString("0.00") +
                    " diveFactor=" + currentDiveFactor.ToString("0.00"));
            }
        }

        /// <summary>
        /// Drives along the nose direction projected onto the support plane. Longitudinal
        /// acceleration is proportional to the speed error, or is coast drag without input, and is
        /// clamped to a command limit. Sideways slip is opposed by sideGrip, and the combined
        /// vector is clamped again. The inherited wheelMotor, motorTorque and wheelDir fields are
        /// written from the same input.
        /// </summary>
        private void ApplySupportedDrive(Vector3 supportNormal, float deltaTime)
        {
            float requestedForward = Mathf.Clamp(movementInput.moveForward, -1f, 1f);
            float requestedStrafe = Mathf.Clamp(movementInput.moveStrafe, -1f, 1f);

            Vector3 forward = GetNoseForwardOnPlane(supportNormal);
            // Cross(normal, forward) points to the nose's right on flat ground, since up × forward
            // = right.
            Vector3 strafe = Vector3.Cross(supportNormal, forward).normalized;
            Vector3 planarVelocity = Vector3.ProjectOnPlane(vehicleRB.velocity, supportNormal);
            float forwardSpeed = Vector3.Dot(planarVelocity, forward);
            float strafeSpeed = Vector3.Dot(planarVelocity, strafe);

            float velocityEffectMultiplier = GetVelocityEffectMultiplier();
            float motorTorqueEffectMultiplier = GetMotorTorqueEffectMultiplier();
            float steeringEffectMultiplier = GetSteeringEffectMultiplier();
            float forwardLimit = (vehicle.IsTurbo
                ? vehicle.VelocityMaxTurboForward
                : vehicle.VelocityMaxForward) * velocityEffectMultiplier;
            float reverseLimit = (vehicle.IsTurbo
                ? vehicle.VelocityMaxTurboBackward
                : vehicle.VelocityMaxBackward) * velocityEffectMultiplier;
            // Forward input may raise the speed limit by the dive bonus, and velocityMax is raised
            // to cover both that limit and the current speed; this branch never lowers
            // velocityMax.
            if (requestedForward > 0f)
            {
                forwardLimit = HoverMath.ComputeDiveSpeedLimit(
                    forwardLimit,
                    diveSpeedBonus,
                    currentDiveFactor);
                velocityMax = Mathf.Max(
                    velocityMax,
                    Mathf.Max(forwardLimit, planarVelocity.magnitude));
            }

            // Reverse input scales the backward limit. Example: input -0.5 with a reverse limit of
            // 4 asks for -2.
            float desiredForwardSpeed = requestedForward >= 0f
                ? requestedForward * forwardLimit
                : requestedForward * reverseLimit;

            // Burst acceleration applies only while input is forward and speed is still below the
            // limit.
            bool forwardBurstActive = forwardBurstRemaining > 0f &&
                                      requestedForward > 0.01f &&
                                      forwardSpeed < forwardLimit;
            float burstMultiplier = forwardBurstActive
                ? forwardBurstAccelerationMultiplier
                : 1f;
            // Example: limit 10, speed 4, response 3.2 and no multipliers give (10 - 4) * 3.2 =
            // 19.2, which is then clamped to the command limit. With no input, coasting at 4
            // units/s gives -4 * 0.55 = -2.2.
            float longitudinalAcceleration = Mathf.Abs(requestedForward) > 0.01f
                ? (desiredForwardSpeed - forwardSpeed) * driveResponse * motorTorqueEffectMultiplier * burstMultiplier
                : -forwardSpeed * coastDrag;
            float commandAccelerationLimit = HoverMath.ComputeBurstAccelerationLimit(
                maximumDriveAcceleration * motorTorqueEffectMultiplier +
                    diveAccelerationBonus * currentDiveFactor *
                    Mathf.Max(0f, requestedForward),
                forwardBurstAccelerationMultiplier,
                forwardBurstActive);
            longitudinalAcceleration = Mathf.Clamp(
                longitudinalAcceleration,
                -commandAccelerationLimit,
                commandAccelerationLimit);

            // Side grip opposes slip: sliding right at 2 with grip 4 adds -8 along strafe.
            // Clamping the whole vector then makes both terms share the limit, so strong slip
            // shortens the forward push: 9 forward plus 12 sideways has magnitude 15 and, with a
            // limit of 9, is scaled by 0.6.
            Vector3 acceleration = forward * longitudinalAcceleration - strafe * strafeSpeed * sideGrip;
            acceleration = Vector3.ClampMagnitude(acceleration, commandAccelerationLimit);
            vehicleRB.AddForce(acceleration, ForceMode.Acceleration);

            // These values are outputs only; the forces above are what move the bike.
            wheelMotor = requestedForward;

            if (Mathf.Abs(requestedForward) > 0.01f)
            {
                float torqueScale = requestedForward >= 0f
                    ? (vehicle.IsTurbo ? vehicle.MotorTorqueTurboForward : vehicle.MotorTorqueForward)
                    : (vehicle.IsTurbo ? vehicle.MotorTorqueTurboBackward : vehicle.MotorTorqueBackward);
                motorTorque = requestedForward * torqueScale * motorTorqueEffectMultiplier;
            }
            else
            {
                motorTorque = 0f;
            }

            // The steering angle eases toward input times the vehicle's maximum at SteerRate,
            // faster with the steering module.
            float desiredSteer = requestedStrafe * vehicle.SteerAngleMax;
            wheelDir = Mathf.MoveTowards(wheelDir, desiredSteer,
                vehicle.SteerRate * steeringEffectMultiplier * deltaTime);
        }

        private Vector3 GetNoseForwardOnPlane(Vector3 surfaceNormal)
        {
            // Preserve slope while yaw changes. This method must never return
            // a yaw-only vector.
            Vector3 projected = Vector3.ProjectOnPlane(PhysicsTransform.forward, surfaceNormal);
            // If the nose lies along the normal the projection vanishes, and projecting world
            // forward instead keeps a usable direction.
            if (projected.sqrMagnitude < 0.0001f)
                projected = Vector3.ProjectOnPlane(Vector3.forward, surfaceNormal);
            return projected.normalized;
        }

        /// <summary>
        /// Unpowered planar braking: drag proportional to slide speed, capped at the base drive
        /// acceleration limit. Example: 6 units/s at drag 2.5 wants 15, which is capped at 9.
        /// </summary>
        private void ApplyLandingPlanarDamping(Vector3 supportNormal)
        {
            Vector3 planarVelocity = Vector3.ProjectOnPlane(vehicleRB.velocity, supportNormal);
            Vector3 damping = Vector3.ClampMagnitude(-planarVelocity * landingPlanarDrag,
                maximumDriveAcceleration);
            vehicleRB.AddForce(damping, ForceMode.Acceleration);
        }

        /// <summary>
        /// Zeroes the drive outputs and recentres the steering angle at the vehicle's centring
        /// rate.
        /// </summary>
        private void ClearDriveTelemetry(float deltaTime)
        {
            wheelMotor = 0f;
            motorTorque = 0f;
            brakeTorque = 0f;
            wheelDir = Mathf.MoveTowards(wheelDir, 0f, vehicle.SteerCenteringRate * deltaTime);
        }

        /// <summary>
        /// Eases bank, pitch and turn lift toward targets scaled by speed along the nose, and all
        /// targets are zero when unpowered. Angles move at turnPoseResponse degrees per second and
        /// lift at turnLiftResponse per second. At defaults and a 0.02 s step that is 1.1 degrees
        /// and 0.014 per tick, so an 18-degree bank takes about 0.33 s and the full 0.18 lift about
        /// 0.26 s.
        /// </summary>
        private void UpdateTurnPose(
            Vector3 supportNormal,
            bool powered,
            float steeringInput,
            bool allowClimbPitch,
            float deltaTime)
        {
            float targetBank = 0f;
            float targetPitch = 0f;
            float targetLift = 0f;
            float speed = 0f;
            if (powered)
            {
                Vector3 forward = GetNoseForwardOnPlane(supportNormal);
                speed = Vector3.Dot(Vector3.ProjectOnPlane(vehicleRB.velocity, supportNormal), forward);
                // One measured-speed ramp drives all three presentation terms:
                // no banking or extra volume from an idle steering command.
                float speedFactor = HoverMath.ComputeTurnSpeedFactor(speed, turnFullEffectSpeed);
                targetBank = HoverMath.ComputeTurnBankTarget(
                    steeringInput,
                    speed,
                    maximumBankAngle,
                    turnFullEffectSpeed);
                // Turn pitch grows with steering magnitude and the speed factor before being
                // combined with climb or dive pitch.
                float turnPitchMagnitude = Mathf.Abs(steeringInput) *
                    maximumTurnPitchAngle * speedFactor;
                bool climbing = allowClimbPitch && movementInput != null &&
                                movementInput.jump && !movementInput.down;
                targetPitch = HoverMath.ComputeFlightPitchTarget(
                    turnPitchMagnitude,
                    climbing,
                    currentDiveFactor,
                    maximumClimbPitchAngle,
                    maximumDivePitchAngle);
                targetLift = HoverMath.ComputeTurnLiftTarget(
                    steeringInput,
                    speed,
                    maximumTurnLift,
                    turnFullEffectSpeed);
            }

            currentBankAngle = Mathf.MoveTowards(currentBankAngle, targetBank,
                turnPoseResponse * deltaTime);
            currentTurnPitchAngle = Mathf.MoveTowards(currentTurnPitchAngle, targetPitch,
                turnPoseResponse * deltaTime);
            currentTurnLift = Mathf.MoveTowards(currentTurnLift, targetLift,
                turnLiftResponse * deltaTime);
            // For tracing, a bank target beyond 0.25 degrees counts as turning.
            bool turning = Mathf.Abs(targetBank) > 0.25f;
            if (debugLogging && turning != turnDiagnosticActive)
            {
                turnDiagnosticActive = turning;
                HoverBikeDiagnostics.Trace(
                    "[HBK Turn 0.5.3] entity=" + entityId +
                    " active=" + turning.ToString() +
                    " speed=" + speed.ToString("0.00") +
                    " bankTarget=" + targetBank.ToString("0.00") +
                    " pitchTarget=" + targetPitch.ToString("0.00") +
                    " liftTarget=" + targetLift.ToString("0.00"));
            }
        }

        /// <summary>
        /// Attaches one presentation component to the local driver's camera, reusing one already
        /// there, then binds it and pushes state every frame. Without a local driver, a camera or a
        /// vehicle it clears the presentation instead.
        /// </summary>
        private void SyncSpeedPresentation(
            EntityPlayerLocal localDriver,
            bool turbo,
            float planarSpeed)
        {
            if (localDriver == null || localDriver.playerCamera == null || vehicle == null)
            {
                ClearSpeedPresentation();
                return;
            }

            if (speedPresentation == null)
            {
                speedPresentation = localDriver.playerCamera.gameObject
                    .GetComponent<HoverBikeSpeedPresentation>();
                if (speedPresentation == null)
                    speedPresentation = localDriver.playerCamera.gameObject.AddComponent<HoverBikeSpeedPresentation>();
            }

            speedPresentation.Bind(localDriver, this);
            speedPresentation.SetState(
                turbo,
                planarSpeed,
                vehicle.VelocityMaxForward * GetVelocityEffectMultiplier(),
                vehicle.VelocityMaxTurboForward * GetVelocityEffectMultiplier(),
                turboFovBoost,
                turboFovAttackSeconds,
                turboFovReleaseSeconds,
                turboSpeedLineOpacity);
        }

        /// <summary>
        /// Destroys the component only if it is still bound to this bike, so one bound elsewhere is
        /// left alone; the local reference is dropped either way.
        /// </summary>
        private void ClearSpeedPresentation()
        {
            if (speedPresentation == null)
                return;

            if (speedPresentation.IsBoundTo(this))
            {
                speedPresentation.Release(this);
                Destroy(speedPresentation);
            }
            speedPresentation = null;
        }

        /// <summary>
        /// Applies corrective torque toward a pose built from targetUp, banked about the nose and
        /// pitched about the right-hand axis, with damping on tipping only. When steering is
        /// allowed, it then adds yaw torque toward a rate set by steering. Corrective torque is
        /// clamped to twice maximumYawAcceleration, 12 at defaults.
        /// </summary>
        private void ApplyAttitude(
            Vector3 targetUp,
            float steeringInput,
            bool allowSteering,
            float strength,
            float damping)
        {
            Vector3 angularVelocity = vehicleRB.angularVelocity;

            // Bank the measured travel direction around its own axis, then
            // apply a perpendicular nose pose.
            Vector3 forward = GetNoseForwardOnPlane(targetUp);
            Vector3 pitchAxis = Vector3.Cross(targetUp, forward).normalized;
            Vector3 poseUp = Quaternion.AngleAxis(currentBankAngle, forward) * targetUp;
            poseUp = Quaternion.AngleAxis(-currentTurnPitchAngle, pitchAxis) * poseUp;
            // The cross product's magnitude is the sine of the tilt error: 10 degrees off gives
            // about 0.174, times strength 8 = 1.39.
            Vector3 correctiveAxis = Vector3.Cross(PhysicsTransform.up, poseUp);

            // Remove only local tipping. Preserving vertical angular velocity prevents
            // damping from undoing yaw input or whipping the player around a turn.
            Vector3 tippingAngularVelocity = angularVelocity -
                targetUp * Vector3.Dot(angularVelocity, targetUp);

            Vector3 correctiveTorque = correctiveAxis * strength - tippingAngularVelocity * damping;
            correctiveTorque = Vector3.ClampMagnitude(correctiveTorque, maximumYawAcceleration * 2f);
            vehicleRB.AddTorque(correctiveTorque, ForceMode.Acceleration);

            if (!allowSteering)
                return;

            // Yaw is applied as torque only; the sign is reversed when
            // moving backwards beyond a small margin.
            float forwardSpeed = Vector3.Dot(Vector3.ProjectOnPlane(vehicleRB.velocity, targetUp), forward);
            // Yaw authority ramps from 25% when stopped to full at 4 units/s. Example: 2 units/s
            // gives lerp(0.25, 1, 0.5) = 0.625.
            float yawAuthority = Mathf.Lerp(0.25f, 1f,
                Mathf.Clamp01(Mathf.Abs(forwardSpeed) / 4f));
            // The -0.2 margin keeps the steering sign from flickering around zero speed.
            float yawDirection = forwardSpeed < -0.2f ? -1f : 1f;
            float steeringEffectMultiplier = GetSteeringEffectMultiplier();

            float desiredYawRate = steeringInput * yawDirection * maximumYawRate *
                steeringEffectMultiplier * yawAuthority;
            float currentYawRate = Vector3.Dot(angularVelocity, targetUp);
            float yawLimit = maximumYawAcceleration * steeringEffectMultiplier;
            // Yaw torque is proportional to the rate error, and the steering multiplier scales the
            // desired rate, the gain and the limit alike.
            float yawAcceleration = Mathf.Clamp(
                (desiredYawRate - currentYawRate) * yawGain * steeringEffectMultiplier,
                -yawLimit,
                yawLimit);
            vehicleRB.AddTorque(targetUp * yawAcceleration, ForceMode.Acceleration);
        }

        /// <summary>
        /// Traces changes in power or support at most once per real-time second. A change inside
        /// that window is not lost: the stored state stays unchanged, so it is traced on the first
        /// tick after the window.
        /// </summary>
        private void LogStateTransition(bool powered, SupportSample support)
        {
            if (!debugLogging)
                return;

            if (diagnosticStateInitialized && powered == lastPowered && support.IsSupported == lastSupported)
                return;
            if (Time.realtimeSinceStartup < nextDiagnosticTime)
                return;

            diagnosticStateInitialized = true;
            lastPowered = powered;
            lastSupported = support.IsSupported;
            nextDiagnosticTime = Time.realtimeSinceStartup + 1f;
            HoverBikeDiagnostics.Trace(
                "[HBK] State entity=" + entityId +
                " powered=" + powered +
                " support=" + support.IsSupported +
                " hits=" + support.HitCount +
                " clearance=" + support.Clearance.ToString("0.00") +
                " target=" + targetClearance.ToString("0.00") +
                " vy=" + vehicleRB.velocity.y.ToString("0.00"));
        }

        /// <summary>
        /// Traces only when the preview switches on or off, with the values at that moment.
        /// </summary>
        private void LogTerrainPreviewState(TerrainPreviewSample terrainPreview)
        {
            bool active = terrainPreview.IsValid;
            if (!debugLogging || active == terrainPreviewDiagnosticActive)
                return;

            terrainPreviewDiagnosticActive = active;
            HoverBikeDiagnostics.Trace(
                "[HBK Terrain 0.5.3] entity=" + entityId +
                " active=" + active.ToString() +
                " rise=" + terrainPreview.GroundRise.ToString("0.00") +
                " lookAhead=" + terrainPreview.LookAheadDistance.ToString("0.00") +
                " clearanceBoost=" + terrainPreview.ClearanceBoost.ToString("0.00") +
                " liftFeedForward=" + terrainPreview.LiftFeedForward.ToString("0.00"));
        }

        /// <summary>
        /// One tick's support result. GroundHeight is the highest accepted hit's world Y and Normal
        /// is the normalized sum of accepted normals; an unsupported sample has zero clearance and
        /// height and an up normal.
        /// </summary>
        private struct SupportSample
        {
            public readonly bool IsSupported;
            public readonly float Clearance;
            public readonly float GroundHeight;
            public readonly Vector3 Normal;
            public readonly int HitCount;

            public SupportSample(bool isSupported, float clearance, float groundHeight, Vector3 normal, int hitCount)
            {
                IsSupported = isSupported;
                Clearance = clearance;
                GroundHeight = groundHeight;
                Normal = normal;
                HitCount = hitCount;
            }
        }

        /// <summary>
        /// One preview result. None carries zero boost and zero feed-forward, so adding it to lift
        /// changes nothing.
        /// </summary>
        private struct TerrainPreviewSample
        {
            public readonly static TerrainPreviewSample None =
                new TerrainPreviewSample(false, 0f, 0f, 0f, 0f, Vector3.up);

            public readonly bool IsValid;
            public readonly float GroundRise;
            public readonly float LookAheadDistance;
            public readonly float ClearanceBoost;
            public readonly float LiftFeedForward;
            public readonly Vector3 Normal;

            public TerrainPreviewSample(
                bool isValid,
                float groundRise,
                float lookAheadDistance,
                float clearanceBoost,
                float liftFeedForward,
                Vector3 normal)
            {
                IsValid = isValid;
                GroundRise = groundRise;
                LookAheadDistance = lookAheadDistance;
                ClearanceBoost = clearanceBoost;
                LiftFeedForward = liftFeedForward;
                Normal = normal;
            }
        }
    }
}
