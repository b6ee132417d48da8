using System;
using System.Linq;
using RenbeNor;
using UnityEngine;
using Xunit;

[Collection("world")]
public class BiologyTests
{
    private static ZDO Data(GameObject g) => g.GetComponent<ZNetView>().GetZDO();

    /// <summary>Whether the enemy HUD shows an icon beside the creature's name.</summary>
    private static bool Icon(GameObject g)
    {
        var huds = (System.Collections.IDictionary)typeof(EnemyHud).GetField("m_huds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(EnemyHud.instance);
        var hud = huds[g.GetComponent<Character>()];
        var name = (Component)hud.GetType().GetField("m_name").GetValue(hud);
        return UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.RawImage>().Any(i => i.enabled && i.transform.parent.gameObject == name.gameObject);
    }

    [Fact]
    public void ASpawnedCreatureGetsASavedSexShownOnHoverAndInTheEnemyHud()
    {
        World.Start();
        World.Run("move 700 0");
        var neck = World.Spawn("Neck", new Vector3(703, 0, 0));
        var skeleton = World.Spawn("Skeleton", new Vector3(703, 0, 3));
        World.Frames(1);
        var sex = BiologyApi.GetSex(neck.GetComponent<Character>());
        Assert.Contains(sex, new[] { BiologicalSex.Male, BiologicalSex.Female });
        Assert.Equal((int)sex, Data(neck).GetInt(BiologyRuntime.SexKey));
        Assert.EndsWith("\n" + sex, neck.GetComponent<Character>().GetHoverText());
        Assert.True(Icon(neck));
        Assert.Equal(BiologicalSex.None, BiologyApi.GetSex(skeleton.GetComponent<Character>()));
        Assert.False(Icon(skeleton));
    }
}
