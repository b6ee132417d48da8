/*
 * Tests feeding troughs in a shared test world. One test stocks a trough through console commands
 * and checks that a nearby tame walks to it and eats. The other checks that a child mesh shows the
 * stored food and hides once the stock is gone.
 */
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
        // Three fish go in, so one meal leaves a stack of 2.
        var shown = TestWorld.Output("move 400 0", "spawn KT_FeedingTrough 8 0", "aim KT_FeedingTrough#1", "put FishRaw 3", "kt_trough");
        var trough = World.Find("KT_FeedingTrough#1");
        var neck = World.Spawn("Neck", new Vector3(403, 0, 0), true);
        World.Frames(12);
        Assert.Contains("enabled=True", shown);
        Assert.Equal(2, trough.GetComponent<Container>().GetInventory().GetAllItems()[0].m_stack);
        // Within 2.1 units counts as having reached the trough.
        Assert.InRange(Vector3.Distance(neck.transform.position, trough.transform.position), 0, 2.1f);
        // Copies the trough's items onto a second record, and the finally block removes it from
        // the shared world.
        var cartur = ZDOMan.instance.CreateNewZDO(trough.transform.position, "piece_cartur_trough".GetStableHashCode());
        cartur.Set(ZDOVars.s_items, TestWorld.Data(trough).GetString(ZDOVars.s_items));
        try { Assert.Contains("FishRaw x2", TestWorld.Output("kt_troughs")); }
        finally { ZDOMan.instance.DestroyZDO(cartur); }
    }

    [Fact]
    public void ATroughShowsASampleOfTheFoodItHoldsAndHidesItWhenEmptied()
    {
        TestWorld.Start();
        World.Run("move 3500 0");
        var trough = Object.Instantiate(ZNetScene.instance.GetPrefab("KT_FeedingTrough"), new Vector3(3508, 0, 0), Quaternion.identity);
        World.Frames(0.1f);
        World.Player.SetHoverObject(trough);
        TestWorld.Output("put FishRaw 1");
        var sample = System.Array.Find(trough.GetComponentsInChildren<MeshFilter>(true), f => f.name == "KT_TroughFood");
        Assert.True(sample.gameObject.activeSelf);
        Assert.Equal("KT_Feed_Fish", sample.sharedMesh.name);
        var stock = trough.GetComponent<Container>().GetInventory();
        // Taking the only fish empties the trough.
        stock.RemoveItem(stock.GetAllItems()[0], 1);
        Assert.False(sample.gameObject.activeSelf);
    }
}
