/*
 * Shows a sample of the food a feeding trough holds: one child under the pivot whose mesh is the
 * sample of the first stack's kind, hidden when the trough holds nothing it can show.
 */
using System;
using UnityEngine;

namespace RenbeNor;

internal sealed class TroughFoodDisplay : IDisposable
{
    /// <summary>Food kinds; each value names the KT_Feed_ sample mesh at that index.</summary>
    internal enum Kind : byte { None = 0, Meat = 1, Fish = 2, Berries = 3, Mushrooms = 4, Grain = 5, Roots = 6, Cooked = 7 }

    private readonly Mesh[] samples;
    private GameObject sample;

    internal TroughFoodDisplay(Transform pivot, Material material, Mesh[] samples)
    {
        this.samples = samples;
        sample = new GameObject("KT_TroughFood") { layer = pivot.gameObject.layer };
        sample.transform.SetParent(pivot, false);
        sample.AddComponent<MeshFilter>();
        sample.AddComponent<MeshRenderer>().sharedMaterial = material;
        sample.SetActive(false);
    }

    internal static Kind Of(string item)
    {
        if (item.Contains("Cooked") || item.Contains("Grilled") || item.Contains("Sausages")) return Kind.Cooked;
        if (item.Contains("Fish")) return Kind.Fish;
        if (item.Contains("Meat") || item.Contains("Tail") || item.Contains("Entrails")) return Kind.Meat;
        if (item.Contains("berr") || item.Contains("Berr") || item.Contains("Cloudberry")) return Kind.Berries;
        if (item.Contains("Mushroom")) return Kind.Mushrooms;
        if (item.Contains("Barley") || item.Contains("Flax") || item.Contains("Seed") || item.Contains("Grain")) return Kind.Grain;
        if (item.Contains("Carrot") || item.Contains("Turnip") || item.Contains("Onion") || item.Contains("Root")) return Kind.Roots;
        return Kind.None;
    }

    internal void Show(Inventory inventory)
    {
        if (!sample) return;
        Kind kind = Kind.None;
        foreach (var item in inventory.GetAllItems())
            if ((kind = Of(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name)) != Kind.None) break;
        Mesh mesh = (int)kind < samples.Length ? samples[(int)kind] : null;
        sample.GetComponent<MeshFilter>().sharedMesh = mesh;
        sample.SetActive(mesh);
    }

    public void Dispose()
    {
        if (sample) UnityEngine.Object.Destroy(sample);
        sample = null;
    }
}
