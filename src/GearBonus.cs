/*
 * Holds one gear item's response and braking bonus fractions.
 */
using UnityEngine;

namespace RenbeNor;

public sealed class GearBonus
{
    public float Response { get; set; }
    public float Brake { get; set; }
}
