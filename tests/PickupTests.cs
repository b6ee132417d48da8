/*
 * Checks in the shared host world that a dropped egg cannot be picked up while it is hatching and
 * can be otherwise. It also checks that a carrier dropped when its mount dies can be picked up and
 * fitted to another creature. Carried sums stack sizes by drop prefab, so each pickup is verified
 * as a rise of exactly one.
 */
using System.Linq;
using RenbeNor;
using UnityEngine;
using Xunit;

[Collection("world")]
public class PickupTests
{
    /// <summary>
    /// Items without a drop prefab are skipped. Summing m_stack means a pickup that merges into an
    /// existing stack still raises the total by one.
    /// </summary>
    private static int Carried(string prefab) => World.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    [Fact]
    public void AnItemIsPickedUpUnlessItsEggIsHatchingAndDroppedTackIsFittedAgain()
    {
        TestWorld.Start();
        World.Run("move 3700 0");
        string hatching = TestWorld.Drop("Dordetor_NeckEgg"), plain = TestWorld.Drop("Dordetor_NeckEgg");
        // Setting Reproduction.Pending to 2 on the first egg's record is what makes it count as
        // hatching. The second egg stays plain.
        TestWorld.Data(World.Find(hatching)).Set(Reproduction.Pending, 2);
        int eggs = Carried("Dordetor_NeckEgg");
        Assert.Contains("Interact: False", TestWorld.Output("aim " + hatching, "interact"));
        Assert.True(World.Find(hatching));
        // The refused egg is destroyed so that the next aim reaches the plain egg.
        World.Find(hatching).GetComponent<ZNetView>().Destroy();
        Assert.Contains("Interact: True", TestWorld.Output("aim " + plain, "interact"));
        Assert.Equal(eggs + 1, Carried("Dordetor_NeckEgg"));
        Assert.False(World.Find(plain));

        var dying = World.Spawn("Greydwarf", new Vector3(3702, 0, 0), true);
        // The carrier is fitted, then 1000 damage kills the Greydwarf, which leaves the carrier on
        // the ground to be aimed at by name.
        TestWorld.Output("give Dordetor_BackCarrier", "aim " + World.NameOf(dying), "use Dordetor_BackCarrier", "wait 2", "hurt " + World.NameOf(dying) + " 1000", "wait 1");
        int carriers = Carried("Dordetor_BackCarrier");
        Assert.Contains("Interact: True", TestWorld.Output("aim Dordetor_BackCarrier", "interact"));
        Assert.Equal(carriers + 1, Carried("Dordetor_BackCarrier"));
        var next = World.Spawn("Greydwarf", new Vector3(3702, 0, 3), true);
        Assert.Contains("Equipment fitted.", TestWorld.Output("aim " + World.NameOf(next), "use Dordetor_BackCarrier"));
    }
}
