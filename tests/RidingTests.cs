using System;
using System.IO;
using RenbeNor;
using Xunit;

[Collection("world")]
public class RidingTests
{
    internal static string Output(params string[] lines)
    {
        var was = Console.Out; var text = new StringWriter();
        Console.SetOut(text);
        try { foreach (var line in lines) World.Run(line); }
        finally { Console.SetOut(was); }
        return text.ToString();
    }

    [Fact]
    public void ATamedFittedMountPrintsItsResolvedRidingProfile()
    {
        TestWorld.Start();
        World.Run("move 300 0");
        var mount = World.Spawn("Greydwarf", new UnityEngine.Vector3(302, 0, 0), true);
        var shown = Output("give Dordetor_BackCarrier", "aim " + World.NameOf(mount), "use Dordetor_BackCarrier", "wait 2", "kt_mountinfo", "kt_riding");
        Assert.Contains("gear=Dordetor_BackCarrier", shown);
        Assert.Contains("aptitude ", shown);
        Assert.Contains("Jump and swim", shown);
        Assert.Contains("Riding progress:", shown);
    }
}
