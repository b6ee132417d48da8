/*
 * Checks the taming skill's bookkeeping on the player. The skill's provider id and level are
 * mirrored on the player's network record. Skill entries missing from a save are kept through save
 * and load, as SkillArchive reads them back. The migration preview writes a world inventory report
 * to a path it prints.
 */
using RenbeNor;
using Xunit;

[Collection("world")]
public class SkillTests
{
    [Fact]
    public void TheRegisteredTamingSkillsLevelIsSharedOnThePlayersRecord()
    {
        TestWorld.Start();
        // After the skill is raised by 3, 2.1 s of frames pass before the record is read for the
        // provider id and level.
        World.Player.RaiseSkill((Skills.SkillType)SkillProvider.Id, 3);
        World.Frames(2.1f);
        var record = TestWorld.Data(World.Player.gameObject);
        Assert.Equal(SkillProvider.Id, record.GetInt("RenbeNor.TrainerProvider.v1"));
        Assert.Equal(TamingApi.GetLevel(World.Player), record.GetFloat("RenbeNor.TrainerLevel.v1"));
        Assert.True(TamingApi.GetLevel(World.Player) >= 3);
    }

    [Fact]
    public void TheTwoDormantSkillEntriesOutliveASaveThatLeavesThemOut()
    {
        TestWorld.Start();
        var skills = World.Player.GetSkills();
        var kept = new ZPackage(); skills.Save(kept); kept.SetPos(0);
        try
        {
            var loaded = new ZPackage();
            // Builds a save by hand: a leading 2, then 3 for the entries, then id, level and 0.5
            // for each. The entries are 15008, the Dordetor skill and Run.
            loaded.Write(2); loaded.Write(3);
            foreach (var (id, level) in new[] { (15008, 5f), (SkillProvider.DordetorSkill, 7f), ((int)Skills.SkillType.Run, 9f) }) { loaded.Write(id); loaded.Write(level); loaded.Write(.5f); }
            loaded.SetPos(0);
            skills.Load(loaded);
            var saved = new ZPackage(); skills.Save(saved); saved.SetPos(0);
            // Skills reports 15008 at level 0, yet the next save still carries levels 5 and 7 for
            // it and the Dordetor skill, while Run keeps 9. The kept save is loaded back in
            // finally.
            Assert.Equal(0f, skills.GetSkillLevel((Skills.SkillType)15008));
            var records = SkillArchive.Read(saved);
            Assert.Equal((5f, 7f), (records[15008].Level, records[SkillProvider.DordetorSkill].Level));
            Assert.Equal(9f, skills.GetSkillLevel(Skills.SkillType.Run));
        }
        finally { skills.Load(kept); }
    }

    [Fact]
    public void TheMigrationPreviewInventoriesTheWorldIntoAPrivateReport()
    {
        TestWorld.Start();
        World.Run("move 2100 0");
        World.Spawn("Neck", new UnityEngine.Vector3(2103, 0, 0), true);
        // A trough holding two raw fish beside a tame Neck gives the report both a tame and an
        // inventory.
        var shown = TestWorld.Output("spawn KT_FeedingTrough 8 0", "aim KT_FeedingTrough", "put FishRaw 2", "kt_migration_preview");
        Assert.Matches(@"World: \d+ tames, \d+ inventories\. Review flags: 0\.", shown);
        // The report path is the rest of the line after "No saves changed. ", whose 18 characters
        // are skipped.
        string path = shown.Substring(shown.IndexOf("No saves changed. ") + 18).Split('\n')[0].Trim();
        var report = System.IO.File.ReadAllText(path);
        Assert.Contains("\tNeck\t", report);
        Assert.Contains("inventory digest", report);
    }
}
