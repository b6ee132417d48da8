/*
 * Checks the mount jump and movement math with fixed numbers and no world.
 */
using RenbeNor;
using Xunit;

public class MountProfileTests
{
    [Fact]
    public void JumpFractionStaysWithinItsBounds()
    {
        Assert.Equal(0.1f, MountProfile.JumpFraction(0f, 0f, 0f), 4);
        // 0.02 and 0.25 are the floor and ceiling that the result is held to.
        Assert.Equal(0.02f, MountProfile.JumpFraction(100f, 0.9f, 0f), 4);
        Assert.Equal(0.25f, MountProfile.JumpFraction(0f, 0f, 5f), 4);
    }

    [Fact]
    public void AJumpReachesItsHeightKeepsOnlyForwardSpeedUpToItsCapAndStopsAtItsReach()
    {
        var profile = new MountProfile(1f, 2f, 4f, 3f, false);
        // With height 1 and gravity -9.81, sqrt(2·9.81·1) is about 4.43; adding one 0.02 step of
        // gravity, 0.196, gives about 4.63. Zero gravity yields no jump speed.
        Assert.Equal((float)System.Math.Sqrt(2 * 9.81 * 1) + 9.81f * .02f, MountProfile.UpwardSpeed(1f, -9.81f, .02f), 4);
        Assert.Equal(0f, MountProfile.UpwardSpeed(1f, 0f, .02f));
        // Forward 6 is cut to the profile's cap of 4 and the 5 is dropped; backward speed keeps
        // nothing.
        Assert.Equal((4f, 0f), profile.JumpMomentum(6f, 5f, 1f, 0f, .1f));
        Assert.Equal((0f, 0f), profile.JumpMomentum(-6f, 0f, 1f, 0f, .1f));
        Assert.Equal(1f, profile.ForwardLimit(2.5f, .5f), 4);
        Assert.Equal(1.5f, profile.Height(.5f, 9f, 9f), 4);
        Assert.Equal(0f, profile.Swimming(-2f));
    }
}
