/*
 * Checks saddlebag cargo on tame mounts through scripted commands. Bags open under a token with a
 * receipt file on disk, can be opened from the saddle, and are refused on a mount without bags.
 * Bags left after the mount dies stay shut until the host grants a 30 second recovery. Bags also
 * refuse chest-style stacking and take-all. The last test checks token format and grant expiry
 * directly.
 */
using System.IO;
using System.Linq;
using RenbeNor;
using UnityEngine;
using Xunit;

[Collection("world")]
public class CargoTests
{
    /// <summary>
    /// Tames a Greydwarf at x and fits it with a back carrier and then saddlebags, waiting two
    /// seconds after each use.
    /// </summary>
    private static GameObject BaggedMount(float x)
    {
        var mount = TestWorld.TameGreydwarf(x);
        // bags picked up from a dead mount keep its cargo; fresh ones are given below
        var bag = World.Player.GetInventory(); foreach (var kept in bag.GetAllItems().Where(i => i.m_dropPrefab.name == "Dordetor_Saddlebags").ToList()) bag.RemoveItem(kept);
        foreach (var line in new[] { "give Dordetor_BackCarrier", "give Dordetor_Saddlebags", "aim " + World.NameOf(mount), "use Dordetor_BackCarrier", "wait 2", "use Dordetor_Saddlebags", "wait 2" }) World.Run(line);
        return mount;
    }

    [Fact]
    public void SaddlebagsOpenUnderAReceiptKeepTheirItemsOpenFromTheSaddleAndAreRefusedWithoutBags()
    {
        var mount = BaggedMount(1800);
        var bare = World.Spawn("Greydwarf", new Vector3(1812, 0, 0), true);
        var shown = TestWorld.Output("kt_cargo", "wait 2", "put Wood 5", "close", "kt_cargo", "wait 1", "show", "close");
        Assert.Contains("Open: Saddlebags: Wood x5", shown);
        // The token is saved on the mount's data under KT.CargoId.v1 and must be 32 lowercase hex
        // digits.
        string token = TestWorld.Data(mount).GetString("KT.CargoId.v1");
        Assert.Matches("^[0-9a-f]{32}$", token);
        // The receipt lies in Cargo under the plugin directory, in a folder named for the world id
        // and a file named for the token.
        Assert.True(File.Exists(Path.Combine(Plugin.DirectoryPath, "Cargo", ZNet.instance.GetWorldUID().ToString(), token + ".receipt")));
        Assert.True(MountCargoApi.TryGetSummary(mount.GetComponent<Character>(), World.Player, out int used, out int slots));
        // Five Wood fill one of eight slots.
        Assert.Equal((1, 8), (used, slots));
        // The second script reaches the same bags while riding.
        var ridden = TestWorld.Output("interact shift", "wait 1", "press I LeftAlt", "wait 1", "show", "close", "press Use ctrl");
        Assert.Contains("Open: Saddlebags: Wood x5", ridden);
        Assert.Contains("Target an available tame with fitted saddlebags.", TestWorld.Output("aim " + World.NameOf(bare), "kt_cargo"));
    }

    [Fact]
    public void StrandedBagsOpenOnlyDuringTheHostsThirtySecondGrant()
    {
        var mount = BaggedMount(1900);
        // Hurting the mount for 1000 leaves its bags as a Dordetor_SaddlebagCargo object, which
        // the last line aims at.
        TestWorld.Output("kt_cargo", "wait 2", "put Wood 3", "close", "hurt " + World.NameOf(mount) + " 1000", "wait 1", "aim Dordetor_SaddlebagCargo");
        // Without a grant, the stranded bags cannot be opened.
        Assert.Contains("Interact: False", TestWorld.Output("interact"));
        Assert.Contains("Recovery authorized", TestWorld.Output("kt_cargo_recover", "wait 1"));
        Assert.Contains("Open: Saddlebags: Wood x3", TestWorld.Output("interact", "wait 1", "show", "close"));
        // A second request inside the retry window is refused, so the grant still lapses 30 s after the first.
        Assert.Contains("Interact: False", TestWorld.Output("kt_cargo_recover", "wait 29.5", "interact"));
    }

    [Fact]
    public void AChestStacksAndGivesBackItsItemsButSaddlebagsRefuseBoth()
    {
        var mount = BaggedMount(3800);
        World.Player.GetInventory().RemoveAll();
        var chest = World.Spawn("piece_chest_wood", new Vector3(3800, 0, 2));
        // The inventory was emptied, so the two Wood in the chest come from put; stack then moves
        // the five carried Wood in, leaving only Resin on the player.
        var stacked = TestWorld.Output("aim " + World.NameOf(chest), "put Wood 2", "give Wood 5", "give Resin 3", "interact", "stack", "show");
        // The text must end right after Resin x3, so no Wood is still carried.
        Assert.Contains("Carrying: Resin x3" + System.Environment.NewLine, stacked);
        Assert.Contains("Open: $piece_chest_wood: Wood x7", stacked);
        Assert.Contains("Carrying: Resin x3, Wood x7", TestWorld.Output("takeall", "show", "close"));
        // The same put, stack and takeall on the bags leave the player's items unchanged and the
        // four Wood in the bags.
        var bags = TestWorld.Output("aim " + World.NameOf(mount), "kt_cargo", "wait 2", "put Wood 4", "stack", "takeall", "show", "close");
        Assert.Contains("Carrying: Resin x3, Wood x7", bags);
        Assert.Contains("Open: Saddlebags: Wood x4", bags);
    }

    [Fact]
    public void ATokenIsThirtyTwoHexDigitsNotAllZeroAndGrantsLapseAtTheirTime()
    {
        Assert.True(MountCargo.Valid("3e2d1ace96c64860acb1168d0f70ba7c"));
        Assert.False(MountCargo.Valid(new string('0', 32)));
        Assert.False(MountCargo.Valid("3e2d1ace-96c6-4860-acb1-168d0f70ba7c"));
        Assert.False(MountCargo.Valid("not a token"));
        var grants = new System.Collections.Generic.Dictionary<string, float> { ["past"] = 9f, ["now"] = 10f, ["later"] = 11f };
        // With now at 10, the grants at 9 and at exactly 10 are removed and only the later one
        // stays, so a grant lapses at its own time.
        CargoRecovery.RemoveExpired(grants, 10f);
        Assert.Equal(new[] { "later" }, grants.Keys);
    }
}
