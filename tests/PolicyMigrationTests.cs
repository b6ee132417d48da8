/*
 * Exercises the reviewed-timer migration against the live Species.yaml. kt_policy_prepare writes a
 * review bundle from a legacy file. kt_policy_commit applies the bundle only while the target
 * still matches what was previewed, and its rollback argument restores the earlier text. The
 * policy text is read first and written back in finally, so a failed assertion cannot leave the
 * shared world with an edited policy.
 */
using System.IO;
using RenbeNor;
using Xunit;

[Collection("world")]
public class PolicyMigrationTests
{
    private static string File(string name) => Path.Combine(Plugin.DirectoryPath, name);

    [Fact]
    public void ReviewedTimersArePreparedThenCommittedOnlyOverTheirRevisionAndRolledBack()
    {
        TestWorld.Start();
        string policy = System.IO.File.ReadAllText(File("Species.yaml"));
        // The legacy file gives Neck a tamingTime of 450, which prepare reports as an inherited
        // durationSeconds of 450.
        System.IO.File.WriteAllText(File("legacy.yaml"), "Neck:\n  tamingTime: '450'\n  fedDuration: '300'\n");
        try
        {
            Assert.Contains("Neck\tdurationSeconds\t(inherited)\t450", TestWorld.Output("kt_policy_prepare legacy.yaml review1 Neck"));
            Assert.All(new[] { "before.yaml", "after.yaml", "journal.tsv" }, f => Assert.True(System.IO.File.Exists(File(Path.Combine("review1", f)))));
            // Prepare is refused for a bundle directory that already exists, a repeated species
            // ID, or a species the legacy file has no entry for.
            Assert.Contains("Choose a new review bundle directory.", TestWorld.Output("kt_policy_prepare legacy.yaml review1 Neck"));
            Assert.Contains("Select unique, explicit species IDs.", TestWorld.Output("kt_policy_prepare legacy.yaml review2 Neck Neck"));
            Assert.Contains("one explicit reviewed entry for Wolf", TestWorld.Output("kt_policy_prepare legacy.yaml review3 Wolf"));
            // Appending one line makes Species.yaml differ from the preview, so the commit is
            // refused. Writing back the exact text lets the same bundle commit.
            System.IO.File.AppendAllText(File("Species.yaml"), "# edited\n");
            Assert.Contains("Target changed since the preview.", TestWorld.Output("kt_policy_commit review1"));
            System.IO.File.WriteAllText(File("Species.yaml"), policy);
            Assert.Contains("Reviewed timers applied.", TestWorld.Output("kt_policy_commit review1"));
            Assert.Contains("durationSeconds: 450", System.IO.File.ReadAllText(File("Species.yaml")));
            // A second commit finds the file already at the bundle's revision. Rollback must then
            // give back exactly the original text.
            Assert.Contains("Already at the requested revision.", TestWorld.Output("kt_policy_commit review1"));
            Assert.Contains("Original policy restored.", TestWorld.Output("kt_policy_commit review1 rollback"));
            Assert.Equal(policy, System.IO.File.ReadAllText(File("Species.yaml")));
        }
        finally { System.IO.File.WriteAllText(File("Species.yaml"), policy); }
    }
}
