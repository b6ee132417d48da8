using RenbeNor;
using UnityEngine;
using Xunit;

[Collection("world")]
public class TroughTests
{
    [Fact]
    public void AHungryTameWalksToATroughAndEatsOneItemFromIt()
    {
        TestWorld.Start();
        var shown = TestWorld.Output("move 400 0", "spawn KT_FeedingTrough 8 0", "aim KT_FeedingTrough#1", "put FishRaw 3", "kt_trough");
        var trough = World.Find("KT_FeedingTrough#1");
        var neck = World.Spawn("Neck", new Vector3(403, 0, 0), true);
        World.Frames(12);
        Assert.Contains("enabled=True", shown);
        Assert.Equal(2, trough.GetComponent<Container>().GetInventory().GetAllItems()[0].m_stack);
        Assert.InRange(Vector3.Distance(neck.transform.position, trough.transform.position), 0, 2.1f);
    }
}
