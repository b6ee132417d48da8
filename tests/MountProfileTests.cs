using RenbeNor;
using Xunit;

public class MountProfileTests
{
    [Fact]
    public void JumpFractionStaysWithinItsBounds()
    {
        Assert.Equal(0.1f, MountProfile.JumpFraction(0f, 0f, 0f), 4);
        Assert.Equal(0.02f, MountProfile.JumpFraction(100f, 0.9f, 0f), 4);
        Assert.Equal(0.25f, MountProfile.JumpFraction(0f, 0f, 5f), 4);
    }
}
