/*
 * Drives riding end to end in the shared host world through console lines. It covers fitting tack,
 * mounting with interact shift, moving, jumping, sprinting, swimming, mounted attacks,
 * dismounting, pickup by the mount and teleport. Tests that spawn creatures each work at their own
 * x position, so creatures and drops from different tests stay apart. Ridden and TameGreydwarf
 * call TestWorld.Start themselves. Several tests dismount with press Use ctrl in finally, so a
 * failed assertion does not leave the player attached for the next test.
 */
using System.Linq;
using RenbeNor;
using Xunit;

[Collection("world")]
public class RidingTests
{
    /// <summary>A tame Greydwarf two metres from the player, fitted with the back carrier and ridden.</summary>
    private static UnityEngine.GameObject Ridden(float x)
    {
        var mount = TestWorld.TameGreydwarf(x);
        // Fitting needs the item given, the mount aimed at, the use line, and two seconds for the
        // fit. interact shift then mounts, followed by one more second.
        foreach (var line in new[] { "give Dordetor_BackCarrier", "aim " + World.NameOf(mount), "use Dordetor_BackCarrier", "wait 2", "interact shift", "wait 1" }) World.Run(line);
        return mount;
    }

    [Fact]
    public void ATamedFittedMountPrintsItsResolvedRidingProfile()
    {
        var mount = TestWorld.TameGreydwarf(300);
        // Between them, the three kt_ commands print the fitted gear, the aptitude line, riding
        // progress, the handling block with the default Greydwarf jog of 4.6, and the protection
        // row.
        var shown = TestWorld.Output("give Dordetor_BackCarrier", "aim " + World.NameOf(mount), "use Dordetor_BackCarrier", "wait 2", "kt_mountinfo", "kt_riding", "kt_riding_export");
        Assert.Contains("gear=Dordetor_BackCarrier", shown);
        Assert.Contains("aptitude ", shown);
        Assert.Contains("Jump and swim", shown);
        Assert.Contains("Riding progress:", shown);
        Assert.Matches(@"handling:\s+Greydwarf:\s+jog: 4.6", shown);
        // By default protection shows 18% within its 12% to 24% range. The handling row below pins
        // both ends at 0.5, which after kt_reload shows 50% with 0% in the second column.
        Assert.Matches(@"Protection \| 18% \| [-+]?[\d.]+% \| [\d.]+% \| Rider damage reduction.*Range 12% to 24%", shown);
        // WithHandling writes the row into Mounts.yaml and afterwards restores and reloads the
        // file, so the override lasts only for the check.
        TestWorld.WithHandling("Greydwarf", new RideStats { ProtectionMin = .5f, ProtectionMax = .5f },
            () => Assert.Contains("Protection | 50% | 0% | 50% |", TestWorld.Output("kt_reload", "kt_riding")));
    }

    [Fact]
    public void ARiderMountsRidesAtTheMountsPaceJumpsAndSprintsOnStaminaIsProtectedDismountsAndTheMountsDeathDropsItsGear()
    {
        var mount = TestWorld.TameGreydwarf(1400);
        var body = mount.GetComponent<Character>();
        foreach (var line in new[] { "give Dordetor_BackCarrier", "aim " + World.NameOf(mount), "use Dordetor_BackCarrier", "wait 2" }) World.Run(line);
        var saddle = mount.GetComponent<Tameable>().m_saddle;
        // The unmounted run drain is kept so the mounted value and the value after dismounting can
        // both be compared against it.
        float drain = saddle.m_runStaminaDrain;
        TestWorld.Data(mount).Set(RideBridge.Aptitude, "0123456789abcdef0123456789abcdef"); // its roll lowers the run cost to x0.949
        foreach (var line in new[] { "interact shift", "wait 1", "hold W 1" }) World.Run(line);
        Assert.True(World.Player.IsAttached());
        // While mounted, the saddle's run drain is the stored drain scaled by
        // RideTraining.Result.Run. The dismount below must bring it back to the stored value.
        Assert.Equal(drain * RideTraining.Result.Run, saddle.m_runStaminaDrain, 4);
        // One second of W keeps the mount near its jog of 4.6 m/s, and its stamina is still full.
        Assert.InRange(body.GetVelocity().magnitude, 4.1f, 5.1f);
        Assert.Equal(saddle.GetMaxStamina(), saddle.GetStamina());
        World.Run("wait 0.5");
        // Jump is pressed once, and height is sampled over 50 frames of 0.02 s, one second in all.
        // The peak must fall between 0.35 and 0.55, and the jump must cost more than 5 stamina.
        float peak = 0; UnityEngine.Input.ButtonsDown.Add("Jump");
        for (int i = 0; i < 50; i++) { World.Frames(0.02f); peak = System.Math.Max(peak, mount.transform.position.y); }
        Assert.InRange(peak, 0.35f, 0.55f);
        Assert.True(saddle.GetStamina() < saddle.GetMaxStamina() - 5);
        float before = saddle.GetStamina();
        // Holding LeftShift with W sprints. Held is cleared straight after, so later lines do not
        // sprint. Sprinting must reach 8.2 to 9.8 m/s and spend stamina.
        UnityEngine.Input.Held.Add(UnityEngine.KeyCode.LeftShift); World.Run("hold W 1"); UnityEngine.Input.Held.Clear();
        Assert.InRange(body.GetVelocity().magnitude, 8.2f, 9.8f);
        Assert.True(saddle.GetStamina() < before);
        float health = World.Player.GetHealth();
        // With protection near the 18% shown above, a 4-point enemy hit costs 4 × 0.82 = 3.28
        // health, inside the 2.9 to 3.7 window. Health is reset afterwards.
        World.Player.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 4 }, m_hitType = HitData.HitType.EnemyHit }, false, false);
        Assert.InRange(health - World.Player.GetHealth(), 2.9f, 3.7f);
        World.Player.SetHealth(health);
        // press Use ctrl dismounts, and the run drain returns to its unmounted value. The player
        // then remounts so the mount can die with a rider on it.
        World.Run("press Use ctrl");
        Assert.False(World.Player.IsAttached());
        Assert.Equal(drain, saddle.m_runStaminaDrain);
        World.Run("wait 0.1"); World.Run("interact shift"); World.Run("wait 1");
        Assert.True(World.Player.IsAttached());
        // 1000 damage kills the mount. The carrier must drop within 3 m of the rider, and after
        // World.Frames(1) the player is no longer attached.
        body.ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000 } }, false, false);
        // the gear lies by the rider until the player's automatic pickup takes it
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), i => i.name == "Dordetor_BackCarrier(Clone)" && UnityEngine.Vector3.Distance(i.transform.position, World.Player.transform.position) < 3);
        World.Frames(1);
        Assert.False(World.Player.IsAttached());
    }

    [Fact]
    public void TackIsCraftedFromItsRecipeFitsByPostureAndComesBackWithUnfit()
    {
        TestWorld.Start();
        var tack = new[] { "Dordetor_MakeshiftSaddle", "Dordetor_RidingSaddle", "Dordetor_BackCarrier", "Dordetor_Saddlebags" };
        // Each of the four tack items needs a recipe with exactly two resources and at least one
        // icon.
        Assert.All(tack, id => Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item.name == id && r.m_resources.Count == 2));
        Assert.All(tack, id => Assert.NotEmpty(ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons));
        // Each tack item is dropped in turn and its hover text must show its display label.
        foreach (var (id, label) in tack.Zip(new[] { "Makeshift Saddle", "Riding Saddle", "Back Carrier", "Saddlebags" }))
        {
            string dropped = TestWorld.Drop(id);
            Assert.Contains("Hover: " + label + "\n", TestWorld.Output("aim " + dropped, "show"));
            // gone again, so the next one dropped on the same spot is the one aimed at
            World.Find(dropped).GetComponent<ZNetView>().Destroy();
        }
        World.Run("move 1600 0");
        var mount = World.Spawn("Greydwarf", new UnityEngine.Vector3(1602, 0, 0), true);
        int before = World.Player.GetInventory().GetAllItems().Count;
        // 18 leather scraps and 12 wood pay for both crafts. On the spawned Greydwarf the carrier
        // fits while the riding saddle does not, and kt_unfit then takes the carrier back.
        var shown = TestWorld.Output("give LeatherScraps 18", "give Wood 12", "craft Dordetor_RidingSaddle", "craft Dordetor_BackCarrier", "aim " + World.NameOf(mount),
            "use Dordetor_RidingSaddle", "use Dordetor_BackCarrier", "wait 2", "kt_mountinfo", "kt_unfit", "wait 2");
        Assert.Contains("Equipment could not be fitted.", shown);
        Assert.Contains("gear=Dordetor_BackCarrier", shown);
        Assert.Contains("Equipment removed.", shown);
        // Items added since the count taken before crafting must be exactly the carrier and the
        // riding saddle. They are compared sorted because their order is not fixed.
        var carried = World.Player.GetInventory().GetAllItems().Skip(before).Select(i => i.m_dropPrefab.name).ToArray();
        Assert.Equal(new[] { "Dordetor_BackCarrier", "Dordetor_RidingSaddle" }, carried.OrderBy(n => n));
    }

    [Fact]
    public void ARiddenMountSwimsAtItsSwimTargetAndSpendsStaminaInDeepWater()
    {
        var mount = Ridden(2200);
        try
        {
            // After three seconds of W in water, the mount must be swimming.
            World.Run("water 2"); World.Run("hold W 3");
            var body = mount.GetComponent<Character>(); var saddle = mount.GetComponent<Tameable>().m_saddle;
            Assert.True(body.IsSwimming());
            // The swim target is parsed from kt_mobility output with the invariant culture, so the
            // decimal point reads the same on any locale. Speed must be within 95% to 101% of that
            // target.
            var target = float.Parse(System.Text.RegularExpressions.Regex.Match(TestWorld.Output("kt_mobility"), @"Swim target ([\d.]+) m/s").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(body.GetVelocity().magnitude, target * .95f, target * 1.01f);
            // Three seconds in deep water leave the saddle stamina between 60 and 80, below the
            // full value.
            Assert.InRange(saddle.GetStamina(), 60f, 80f);
        }
        finally { World.Run("water -10000"); World.Run("press Use ctrl"); }
    }

    [Fact]
    public void TheRiderAimsAndTheMountAttacksOnTheShortcutOnceInItsInterval()
    {
        var mount = Ridden(2300);
        var boar = World.Spawn("Boar", new UnityEngine.Vector3(2302, 0, 2.5f));
        World.Run("aim " + World.NameOf(boar)); World.Run("wait 0.1");
        var beast = mount.GetComponent<Humanoid>(); var saddle = mount.GetComponent<Tameable>().m_saddle;
        // Full stamina is read before the shortcut so the cost of one attack can be measured.
        float full = saddle.GetStamina();
        try
        {
            // Y with LeftAlt makes the mount attack at once for about 5 stamina. A second press
            // 0.5 s later is ignored, so the last attack's age grows to 0.5 to 0.6 s instead of
            // resetting.
            World.Run("press Y LeftAlt");
            Assert.True(beast.GetTimeSinceLastAttack() < 0.1f);
            Assert.InRange(full - saddle.GetStamina(), 4.9f, 5.1f);
            World.Run("wait 0.5"); World.Run("press Y LeftAlt");
            Assert.InRange(beast.GetTimeSinceLastAttack(), 0.5f, 0.6f);
        }
        finally { World.Run("press Use ctrl"); }
    }

    [Fact]
    public void TheRiderStrikesWithTheSwordAndDrawsTheBowForAQuarterMoreStaminaButNotWithTheHammer()
    {
        var mount = Ridden(3900);
        var boar = World.Spawn("Boar", new UnityEngine.Vector3(3902, 0, 2.5f)).GetComponent<Character>();
        World.Run("aim " + World.NameOf(boar.gameObject)); World.Run("equip SwordBronze");
        float stamina = World.Player.GetStamina(), health = boar.GetHealth();
        try
        {
            // A mounted sword swing costs 8 × 1.25 = 10 stamina, hurts the boar and leaves the
            // rider attached.
            World.Run("press Attack");
            Assert.True(World.Player.IsAttached());
            Assert.Equal(stamina - 8 * 1.25f, World.Player.GetStamina(), 1);
            Assert.True(boar.GetHealth() < health);
            World.Run("equip Hammer");
            (stamina, health) = (World.Player.GetStamina(), boar.GetHealth());
            // With the hammer, the attack changes neither stamina nor the boar's health, and the
            // ride continues.
            World.Run("press Attack");
            Assert.True(World.Player.IsAttached());
            Assert.Equal((stamina, health), (World.Player.GetStamina(), boar.GetHealth()));
            World.Run("equip Bow");
            // Drawing the bow for one second costs about 4 × 1.25 = 5 stamina. The window allows
            // 0.05 below and 0.15 above, and the baseline carries over unchanged from the hammer
            // step.
            World.Run("hold Attack 1");
            Assert.InRange(stamina - World.Player.GetStamina(), 4 * 1.25f - .05f, 4 * 1.25f + .15f);
        }
        finally { World.Run("equip SwordBronze"); World.Run("press Use ctrl"); }
    }

    [Fact]
    public void TheRiderOpensAChestBesideTheMountPicksUpItemsByTheMountAndATeleportEndsTheRideFirst()
    {
        var mount = Ridden(4000);
        var chest = World.Spawn("piece_chest_wood", new UnityEngine.Vector3(4003.5f, 0, -1));
        // A chest 3.5 m along x from the mount opens while the player rides, and the ride
        // continues.
        Assert.Contains("Open: $piece_chest_wood", TestWorld.Output("aim " + World.NameOf(chest), "press Use", "show", "close"));
        Assert.True(World.Player.IsAttached());
        var wood = World.Find(TestWorld.Drop("Wood"));
        // The wood is placed 1.5 m beside the mount but outside the player's own auto-pickup
        // range, measured from one metre above the player's position. If it is gone after 0.1 s,
        // the pickup happened around the mount.
        wood.transform.position = mount.transform.position + new UnityEngine.Vector3(1.5f, 0, 0);
        Assert.True(UnityEngine.Vector3.Distance(wood.transform.position, World.Player.transform.position + UnityEngine.Vector3.up) > World.Player.m_autoPickupRange);
        World.Frames(0.1f);
        Assert.False(wood);
        // Teleporting ends the ride, clears the MountRuntime entry and puts the player exactly at
        // the target.
        World.Run("teleport 4100 0");
        Assert.False(World.Player.IsAttached());
        Assert.Null(MountRuntime.Riding(World.Player));
        Assert.Equal(new UnityEngine.Vector3(4100, 0, 0), World.Player.transform.position);
    }

    [Fact]
    public void ASkillsPlugInWhoseRidingMethodIsNotStaticLeavesLegacySpeeds()
    {
        TestWorld.Start();
        // InstanceSkills is registered under the skills plug-in's GUID and offers
        // TryGetRidingEffectsV1 only as an instance method. Bind must then fall back to the Legacy
        // KLS label.
        var skills = new UnityEngine.GameObject("Skills").AddComponent<InstanceSkills>();
        BepInEx.Bootstrap.Chainloader.PluginInfos["com.dordetor.legendaryskills"] = new BepInEx.PluginInfo { Instance = skills };
        try
        {
            RiderProfile.Bind();
            Assert.Equal("Legacy KLS", RiderProfile.Read(World.Player).Label);
        }
        finally
        {
            // The fake plug-in entry, its object and RiderProfile's private static legacy flag are
            // all reset, so later tests bind without it.
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("com.dordetor.legendaryskills");
            UnityEngine.Object.Destroy(skills.gameObject);
            typeof(RiderProfile).GetField("legacy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        }
    }

    public class InstanceSkills : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Returns a fixed tuple; for the test, what matters is that the method is not static.
        /// </summary>
        public (int, float, float, float, float, float, string) TryGetRidingEffectsV1(Player p) => (1, 0, 1, 1, 1, 1, "Skills");
    }
}
