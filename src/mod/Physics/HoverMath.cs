/*
 * Pure, stateless float helpers for hover flight control; every tuning value arrives as an
 * argument. Supported lift is a proportional-derivative correction around gravity. Unsupported
 * lift only brakes falls that are faster than a terminal speed. The other helpers shape banking,
 * diving, terrain look-ahead, the fade of ballistic momentum and forward or climb bursts. Most of
 * them floor negative tuning values at zero and divisors at 0.001, so bad settings cannot cause a
 * division by zero.
 */
using System;

namespace HoverBikeMod
{
    public static class HoverMath
    {
        /// <summary>
        /// Baseline lift that holds the bike level before any correction is added.
        /// </summary>
        public const float Gravity = 9.81f;

        /// <summary>
        /// When exactly one of raise and lower is held, the target moves at that rate; when both or
        /// neither are held, it drifts back to cruise at returnRate. Example: current 2, raise
        /// held, raiseRate 1.5, deltaTime 0.2 gives 2.3 before clamping.
        /// </summary>
        public static float MoveTarget(float current, bool raise, bool lower, float deltaTime, float cruise, float minimum, float maximum, float raiseRate, float lowerRate, float returnRate)
        {
            float next = raise != lower
                ? current + (raise ? raiseRate : -lowerRate) * deltaTime
                : MoveTowards(current, cruise, returnRate * deltaTime);
            return Clamp(next, minimum, maximum);
        }

        public static float ComputeSupportedLift(
            float targetClearance,
            float measuredClearance,
            float verticalVelocity,
            float proportionalGain,
            float derivativeGain,
            float minimumLift,
            float maximumLift)
        {
            // A positive error means the bike is below its target. Example: target 1.5, measured
            // 1.0, velocity -0.5, gains 8 and 3 give 9.81 + 4 + 1.5 = 15.31, then clamped.
            float clearanceError = targetClearance - measuredClearance;
            float unclamped = Gravity + proportionalGain * clearanceError - derivativeGain * verticalVelocity;
            return Clamp(unclamped, minimumLift, maximumLift);
        }

        public static float ComputeUnsupportedLift(
            float verticalVelocity,
            float terminalDescentSpeed,
            float recoveryGain,
            float maximumLift)
        {
            // Returns no lift while falling slower than the terminal speed, or when that speed is
            // zero or less. Example: terminal 10, velocity -12, gain 2 gives excess 2 and 9.81 + 4
            // = 13.81.
            if (terminalDescentSpeed <= 0f || verticalVelocity >= -terminalDescentSpeed)
            {
                return 0f;
            }
            float descentExcess = -terminalDescentSpeed - verticalVelocity;
            return Clamp(Gravity + recoveryGain * descentExcess, 0f, maximumLift);
        }

        public static bool IsSlopeSupported(float normalY, float minimumNormalY)
        {
            return normalY >= minimumNormalY;
        }

        public static float ComputeTurnSpeedFactor(float forwardSpeed, float fullEffectSpeed)
        {
            // Speed magnitude over full-effect speed, clamped to 0..1, so reversing counts as
            // speed too.
            return Clamp(Math.Abs(forwardSpeed) / Math.Max(0.001f, fullEffectSpeed), 0f, 1f);
        }

        public static float ComputeTurnBankTarget(
            float steeringInput,
            float forwardSpeed,
            float maximumBankAngle,
            float fullEffectSpeed)
        {
            // Only speeds below -0.2 flip the bank, so creeping backwards still leans as if going
            // forward. Example: steering 0.5, speed 5, bank 20, full-effect speed 10 gives 0.5 × 1
            // × 20 × 0.5 = 5.
            float direction = forwardSpeed < -0.2f ? -1f : 1f;
            return Clamp(steeringInput, -1f, 1f) *
                direction *
                Math.Max(0f, maximumBankAngle) *
                ComputeTurnSpeedFactor(forwardSpeed, fullEffectSpeed);
        }

        public static float ComputeTurnLiftTarget(
            float steeringInput,
            float forwardSpeed,
            float maximumTurnLift,
            float fullEffectSpeed)
        {
            // Uses the absolute steering value, so left and right turns give the same lift.
            return Math.Abs(Clamp(steeringInput, -1f, 1f)) *
                Math.Max(0f, maximumTurnLift) *
                ComputeTurnSpeedFactor(forwardSpeed, fullEffectSpeed);
        }

        public static float ComputeDiveFactor(
            float measuredClearance,
            float targetClearance,
            float cruiseClearance,
            float verticalVelocity,
            float activationClearance,
            float fullClearanceError,
            float activationDescentSpeed,
            float fullDescentSpeed)
        {
            // The clearance part starts only above cruise plus the allowance, then ramps with
            // height over the target. Example: measured 4, target 2, cruise 2, allowance 1, full
            // error 3 gives (4 - 2 - 1) / 3 ≈ 0.33.
            float clearanceFactor = 0f;
            float activationAllowance = Math.Max(0f, activationClearance);
            if (measuredClearance > cruiseClearance + activationAllowance)
            {
                clearanceFactor = Clamp(
                    (measuredClearance - targetClearance - activationAllowance) /
                        Math.Max(0.001f, fullClearanceError),
                    0f,
                    1f);
            }

            float minimumDescentSpeed = Math.Max(0f, activationDescentSpeed);
            // Ramps from the activation descent speed to the full speed; a rising bike gives 0.
            // Example: velocity -5, activation 2, full 8 gives 3 / 6 = 0.5. The larger of the two
            // parts is returned.
            float descentFactor = Clamp(
                (-verticalVelocity - minimumDescentSpeed) /
                    Math.Max(0.001f, fullDescentSpeed - minimumDescentSpeed),
                0f,
                1f);
            return Math.Max(clearanceFactor, descentFactor);
        }

        public static float ComputeDiveSpeedLimit(float baseLimit, float maximumBonus, float diveFactor)
        {
            // Adds the bonus scaled by the dive factor to the base limit. Example: base 20, bonus
            // 10, factor 0.5 gives 25.
            return Math.Max(0f, baseLimit) +
                Math.Max(0f, maximumBonus) * Clamp(diveFactor, 0f, 1f);
        }

        public static float ComputeTerrainLookAheadDistance(
            float planarSpeed,
            float baseDistance,
            float lookAheadSeconds,
            float maximumDistance)
        {
            // A maximum below the base collapses the range to the base. Example: speed 10, base 2,
            // 0.5 s, maximum 6 gives 7 clamped to 6.
            float minimum = Math.Max(0f, baseDistance);
            float maximum = Math.Max(minimum, maximumDistance);
            return Clamp(
                minimum + Math.Abs(planarSpeed) * Math.Max(0f, lookAheadSeconds),
                minimum,
                maximum);
        }

        public static float ComputeTerrainPreviewClearanceBoost(
            float currentGroundHeight,
            float futureGroundHeight,
            float gain,
            float maximumBoost)
        {
            // Only rising ground adds clearance; a drop ahead gives 0.
            return Clamp(
                Math.Max(0f, futureGroundHeight - currentGroundHeight) * Math.Max(0f, gain),
                0f,
                Math.Max(0f, maximumBoost));
        }

        public static float ComputeTerrainPreviewLiftFeedForward(
            float groundRise,
            float lookAheadDistance,
            float planarSpeed,
            float gain,
            float maximumAcceleration)
        {
            if (groundRise <= 0f || planarSpeed <= 0.1f || lookAheadDistance <= 0f)
            {
                return 0f;
            }

            // Time to reach the rise is floored at 0.12 s so that high speed cannot inflate the
            // result. The acceleration comes from s = a t² / 2. Example: rise 1, distance 5, speed
            // 10 gives t = 0.5 and 2 / 0.25 = 8.
            float lookAheadSeconds = Math.Max(0.12f, lookAheadDistance / planarSpeed);
            float requiredAcceleration =
                2f * groundRise / (lookAheadSeconds * lookAheadSeconds);
            return Clamp(
                requiredAcceleration * Math.Max(0f, gain),
                0f,
                Math.Max(0f, maximumAcceleration));
        }

        public static float ComputeClearanceBarrierAcceleration(
            float measuredClearance,
            float safetyClearance,
            float maximumAcceleration)
        {
            if (safetyClearance <= 0f || measuredClearance >= safetyClearance)
            {
                return 0f;
            }

            // Squared severity pushes gently near the safety clearance and hard near the ground;
            // negative clearance counts as 0. Example: safety 1, measured 0.5, maximum 20 gives
            // 0.25 × 20 = 5.
            float severity = Clamp(
                (safetyClearance - Math.Max(0f, measuredClearance)) / safetyClearance,
                0f,
                1f);
            return Math.Max(0f, maximumAcceleration) * severity * severity;
        }

        public static float ComputeBallisticRetention(
            float elapsedSeconds,
            float holdSeconds,
            float releaseSeconds)
        {
            // Retention stays full during the hold, then falls linearly over the release time; a
            // zero release drops it to 0 at once. Example: elapsed 1.5, hold 1, release 2 gives
            // 0.75.
            float elapsed = Math.Max(0f, elapsedSeconds);
            float hold = Math.Max(0f, holdSeconds);
            if (elapsed <= hold)
            {
                return 1f;
            }

            float release = Math.Max(0f, releaseSeconds);
            if (release <= 0f)
            {
                return 0f;
            }
            return Clamp(1f - (elapsed - hold) / release, 0f, 1f);
        }

        public static float ComputePostDragMomentumScale(float airDragVelocityScale, float retention)
        {
            // At full retention it returns 1 / scale, so multiplying the drag scale by it gives 1.
            // A scale outside (0, 1) gives 1. Example: scale 0.98, retention 0.5 gives 1 + 0.0204
            // × 0.5 ≈ 1.0102.
            if (airDragVelocityScale <= 0f || airDragVelocityScale >= 1f)
            {
                return 1f;
            }

            float fullScale = 1f / airDragVelocityScale;
            return 1f + (fullScale - 1f) * Clamp(retention, 0f, 1f);
        }

        public static float ComputeBallisticVelocityLimit(
            float capturedLimit,
            float baseLimit,
            float retention)
        {
            // A captured limit below the base is raised to the base; the result blends from
            // captured to base as retention falls.
            float minimum = Math.Max(0f, baseLimit);
            float captured = Math.Max(minimum, capturedLimit);
            return minimum + (captured - minimum) * Clamp(retention, 0f, 1f);
        }

        public static float ComputeFlightPitchTarget(
            float turnPitch,
            bool raising,
            float diveFactor,
            float maximumClimbPitch,
            float maximumDivePitch)
        {
            // While raising, the climb pitch is a floor on the turn pitch; otherwise the pitch
            // blends toward the negative dive pitch. Example: turn pitch 4, factor 0.5, dive 10
            // gives 4 + (-14 × 0.5) = -3.
            if (raising)
            {
                return Math.Max(turnPitch, Math.Max(0f, maximumClimbPitch));
            }
            float effectiveDive = Clamp(diveFactor, 0f, 1f);
            float divePitch = -Math.Max(0f, maximumDivePitch);
            return turnPitch + (divePitch - turnPitch) * effectiveDive;
        }

        public static bool ShouldStartForwardBurst(
            float cooldownRemaining,
            float currentPlanarSpeed,
            float maximumForwardSpeed,
            float activationFraction)
        {
            // The fraction is clamped to 0.1..1. Example: maximum 20, fraction 0.5 starts a burst
            // only below speed 10, and only once the cooldown is over.
            if (cooldownRemaining > 0f || maximumForwardSpeed <= 0f)
            {
                return false;
            }
            float activationLimit = maximumForwardSpeed * Clamp(activationFraction, 0.1f, 1f);
            return Math.Abs(currentPlanarSpeed) < activationLimit;
        }

        public static float ComputeBurstAccelerationLimit(
            float baseAccelerationLimit,
            float accelerationMultiplier,
            bool active)
        {
            // The multiplier is floored at 1, so an active burst never lowers the limit.
            float baseline = Math.Max(0f, baseAccelerationLimit);
            if (!active)
            {
                return baseline;
            }
            return baseline * Math.Max(1f, accelerationMultiplier);
        }

        public static float ComputeClimbBurstTarget(
            float currentTarget,
            float measuredClearance,
            float maximumClearance,
            float clearanceStep)
        {
            // Steps up from the higher of the target and the measured clearance, so a burst climbs
            // from at least the current height.
            float maximum = Math.Max(0f, maximumClearance);
            return Clamp(
                Math.Max(currentTarget, measuredClearance) + Math.Max(0f, clearanceStep),
                0f,
                maximum);
        }

        public static float Clamp(float value, float minimum, float maximum)
        {
            // If minimum exceeds maximum, minimum is returned.
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// Snaps to the target when it is within one step, so the value never overshoots.
        /// </summary>
        private static float MoveTowards(float current, float target, float maximumDelta)
        {
            float difference = target - current;
            if (Math.Abs(difference) <= maximumDelta)
            {
                return target;
            }
            return current + Math.Sign(difference) * maximumDelta;
        }
    }
}
