/*
 * Pins HoverMath's pure functions to expected values, one group of cases per behaviour: clearance
 * target, lift, turn pose, dive, terrain preview, ballistic momentum and bursts. Asserts with a
 * trailing int round both numbers to that many decimals; those without one need an exact float
 * match.
 */
using Xunit;

namespace HoverBikeMod.Tests
{
    public class HoverMathTests
    {
        [Fact]
        public void TargetClearanceRisesLowersOrReturnsWithinTheLimits()
        {
            Assert.Equal(1.5f, HoverMath.MoveTarget(1.1f, true, false, 0.5f, 1.1f, 0.75f, 3f, 0.8f, 1f, 0.6f), 4);
            Assert.Equal(0.75f, HoverMath.MoveTarget(0.8f, false, true, 0.5f, 1.1f, 0.75f, 3f, 0.8f, 1f, 0.6f), 4);
            // With both the rise and lower flags set, the target falls from 3 to 2.7, so lowering
            // takes precedence.
            Assert.Equal(2.7f, HoverMath.MoveTarget(3f, true, true, 0.5f, 1.1f, 0.75f, 3f, 0.8f, 1f, 0.6f), 4);
            Assert.Equal(1.1f, HoverMath.MoveTarget(1.2f, false, false, 0.5f, 1.1f, 0.75f, 3f, 0.8f, 1f, 0.6f), 4);
        }

        [Fact]
        public void LiftHoldsGravityAtTargetAndRecoversOnlyPastTerminalDescent()
        {
            // With the first two arguments equal and the third zero, the lift equals gravity.
            Assert.Equal(HoverMath.Gravity, HoverMath.ComputeSupportedLift(1.1f, 1.1f, 0f, 14f, 6f, -5f, 28f), 4);
            // (3, 0.5, -2) is held at the 28 ceiling and (0.5, 3, 2) at the -5 floor.
            Assert.Equal(28f, HoverMath.ComputeSupportedLift(3f, 0.5f, -2f, 14f, 6f, -5f, 28f));
            Assert.Equal(-5f, HoverMath.ComputeSupportedLift(0.5f, 3f, 2f, 14f, 6f, -5f, 28f));
            // A first argument of -3 gives no lift, -4.5 gives gravity plus 3.5, and -20 the 16
            // cap.
            Assert.Equal(0f, HoverMath.ComputeUnsupportedLift(-3f, 3.5f, 3.5f, 16f));
            Assert.Equal(HoverMath.Gravity + 3.5f, HoverMath.ComputeUnsupportedLift(-4.5f, 3.5f, 3.5f, 16f), 4);
            Assert.Equal(16f, HoverMath.ComputeUnsupportedLift(-20f, 3.5f, 3.5f, 16f));
            // A first argument of 0.7, above 0.65, gives 0; -0.1 gives the full 55.
            Assert.Equal(0f, HoverMath.ComputeClearanceBarrierAcceleration(0.7f, 0.65f, 55f));
            Assert.Equal(55f, HoverMath.ComputeClearanceBarrierAcceleration(-0.1f, 0.65f, 55f));
        }

        [Fact]
        public void TurnPoseFollowsSpeedAndReversesBackwards()
        {
            Assert.Equal(9f, HoverMath.ComputeTurnBankTarget(1f, 3f, 18f, 6f), 4);
            // The expected -18 has the limit's magnitude and the sign of the second argument.
            Assert.Equal(-18f, HoverMath.ComputeTurnBankTarget(2f, -9f, 18f, 6f), 4);
            Assert.Equal(0.18f, HoverMath.ComputeTurnLiftTarget(-1f, 12f, 0.18f, 6f), 4);
            Assert.Equal(3.5f, HoverMath.ComputeFlightPitchTarget(2f, true, 1f, 3.5f, 6f));
            Assert.Equal(-6f, HoverMath.ComputeFlightPitchTarget(2f, false, 1f, 3.5f, 6f));
        }

        [Fact]
        public void DiveStartsFromHighClearanceOrDescentAndRaisesTheLimit()
        {
            Assert.Equal(0f, HoverMath.ComputeDiveFactor(1.3f, 1.1f, 1.1f, 0f, 0.3f, 1.5f, 0.35f, 3f));
            Assert.Equal(0.4f, HoverMath.ComputeDiveFactor(2f, 1.1f, 1.1f, 0f, 0.3f, 1.5f, 0.35f, 3f), 4);
            Assert.Equal(1f, HoverMath.ComputeDiveFactor(1.1f, 1.1f, 1.1f, -4f, 0.3f, 1.5f, 0.35f, 3f));
            // 14.75 equals 12 + 5.5 × 0.5.
            Assert.Equal(14.75f, HoverMath.ComputeDiveSpeedLimit(12f, 5.5f, 0.5f), 4);
        }

        [Fact]
        public void TerrainPreviewLooksFurtherWithSpeedAndLiftsOnlyForRisingGround()
        {
            // 3.75 equals 0.75 + 10 × 0.3; at 30 the same sum, 9.75, is held at 5.5.
            Assert.Equal(3.75f, HoverMath.ComputeTerrainLookAheadDistance(10f, 0.75f, 0.3f, 5.5f), 4);
            Assert.Equal(5.5f, HoverMath.ComputeTerrainLookAheadDistance(30f, 0.75f, 0.3f, 5.5f));
            Assert.Equal(1.35f, HoverMath.ComputeTerrainPreviewClearanceBoost(0f, 3f, 0.85f, 1.35f));
            Assert.Equal(0f, HoverMath.ComputeTerrainPreviewClearanceBoost(1f, 0f, 0.85f, 1.35f));
            Assert.Equal(0.55f, HoverMath.ComputeTerrainPreviewLiftFeedForward(0.5f, 2f, 2f, 0.55f, 14f), 4);
            Assert.Equal(0f, HoverMath.ComputeTerrainPreviewLiftFeedForward(0.5f, 2f, 0.05f, 0.55f, 14f));
        }

        [Fact]
        public void BallisticMomentumHoldsThenReleasesAndOffsetsAirDrag()
        {
            Assert.Equal(1f, HoverMath.ComputeBallisticRetention(2f, 2.25f, 1.5f));
            Assert.Equal(0.5f, HoverMath.ComputeBallisticRetention(3f, 2.25f, 1.5f), 4);
            Assert.Equal(0f, HoverMath.ComputeBallisticRetention(3f, 2.25f, 0f));
            // The expected scale, 1/0.998, cancels a drag factor of 0.998, and a factor of 1
            // leaves the scale at 1.
            Assert.Equal(1f / 0.998f, HoverMath.ComputePostDragMomentumScale(0.998f, 1f), 5);
            Assert.Equal(1f, HoverMath.ComputePostDragMomentumScale(1f, 1f));
            // 15 lies halfway between 12 and 18, matching the 0.5 factor.
            Assert.Equal(15f, HoverMath.ComputeBallisticVelocityLimit(18f, 12f, 0.5f), 4);
        }

        [Fact]
        public void BurstsStartBelowTheSpeedFractionAndClimbWithinTheMaximum()
        {
            Assert.True(HoverMath.ShouldStartForwardBurst(0f, 10f, 18f, 0.96f));
            Assert.False(HoverMath.ShouldStartForwardBurst(0.5f, 10f, 18f, 0.96f));
            Assert.False(HoverMath.ShouldStartForwardBurst(0f, 17.5f, 18f, 0.96f));
            // With the flag set the result is 9 × 2; without it, 9.
            Assert.Equal(18f, HoverMath.ComputeBurstAccelerationLimit(9f, 2f, true));
            Assert.Equal(9f, HoverMath.ComputeBurstAccelerationLimit(9f, 2f, false));
            // 2.2 equals 1.5 + 0.7; from 2.9 the same step would pass 3 and is held there.
            Assert.Equal(2.2f, HoverMath.ComputeClimbBurstTarget(1.1f, 1.5f, 3f, 0.7f), 4);
            Assert.Equal(3f, HoverMath.ComputeClimbBurstTarget(2.8f, 2.9f, 3f, 0.7f));
        }
    }
}
