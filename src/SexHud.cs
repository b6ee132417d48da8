/*
 * Adds a small male or female icon to the right of each non-player creature name shown by the
 * enemy HUD. Refresh reads the HUD's private dictionary through reflection at most every 0.2
 * seconds of unscaled time. It reuses one icon per name text and hides the icon when the
 * creature's sex is not known as male or female. The two textures are drawn once on demand and
 * shared by all icons, and Clear destroys the icons and textures and resets the timer.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RenbeNor;

internal static class SexHud
{
    /// <summary>
    /// Private fields reached by reflection; if either is missing, Refresh does nothing.
    /// </summary>
    private static readonly FieldInfo huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
    private static readonly FieldInfo name = AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_name");
    /// <summary>
    /// One icon per name text, kept until the text or the icon is destroyed.
    /// </summary>
    private static readonly Dictionary<TMP_Text, RawImage> icons = new();
    /// <summary>
    /// Dead keys are collected first because a dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<TMP_Text> expired = new();
    private static Texture2D male, female;
    private static float next;

    internal static void Refresh()
    {
        if (!EnemyHud.instance || Time.unscaledTime < next) return;
        next = Time.unscaledTime + .2f;
        if (name == null || huds?.GetValue(EnemyHud.instance) is not System.Collections.IDictionary dictionary) return;
        foreach (KeyValuePair<TMP_Text, RawImage> pair in icons)
            if (!pair.Key || !pair.Value) expired.Add(pair.Key);
        foreach (TMP_Text text in expired) icons.Remove(text);
        expired.Clear();

        foreach (System.Collections.DictionaryEntry item in dictionary)
        {
            if (item.Key is not Character character || !character || character is Player) continue;
            if (name.GetValue(item.Value) is not TMP_Text text || !text || !text.isActiveAndEnabled) continue;
            icons.TryGetValue(text, out RawImage image);
            // Sex stays Unknown unless the creature has a network view with data, its prefab has a
            // male/female biology profile and BiologyRuntime.Safe passes. Unknown hides the icon.
            BiologicalSex sex = BiologicalSex.Unknown;
            if (character.TryGetComponent(out ZNetView view) && view.GetZDO() is { } sexZdo &&
                SpeciesRegistry.Biology.TryGetValue(sexZdo.GetPrefab(), out BiologyProfile sexProfile) &&
                sexProfile.Sex == SexMode.MaleFemale && BiologyRuntime.Safe(character, sexZdo))
                BiologyRuntime.SavedSex(sexZdo, out sex);
            if (!Visible(sex) || text.textInfo.characterCount == 0 || string.IsNullOrEmpty(text.text))
            {
                if (image) image.enabled = false;
                continue;
            }
            if (!image)
            {
                // The icon is a child of the name text so it moves and hides with it, and
                // raycastTarget off keeps it from catching pointer events.
                GameObject go = new("Dordetor sex", typeof(RectTransform));
                go.transform.SetParent(text.rectTransform, false);
                image = go.AddComponent<RawImage>();
                image.raycastTarget = false;
                icons[text] = image;
            }
            bool boy = sex == BiologicalSex.Male;
            // Each texture is drawn on first need and drawn again only after Clear destroys it.
            if (boy && !male) male = Draw(true);
            if (!boy && !female) female = Draw(false);
            image.texture = boy ? male : female;
            Bounds bounds = text.textBounds;
            // Icon size follows the font size within 16..32 and sits 3 units right of the text.
            // For example, font 20 gives a 20-unit icon centred 13 units past the text's right
            // edge.
            float size = Mathf.Clamp(text.fontSize, 16, 32);
            image.rectTransform.sizeDelta = new(size, size);
            image.rectTransform.localPosition = new(bounds.max.x + size / 2 + 3, bounds.center.y);
            image.enabled = true;
        }
    }

    internal static bool Visible(BiologicalSex sex) =>
        sex is BiologicalSex.Male or BiologicalSex.Female;

    /// <summary>
    /// Draws a 64×64 icon as a distance field made of a ring of radius 15 plus line segments.
    /// Pixels within 3.5 of a stroke get the colour, those from 3.5 to 6 get a dark outline, and
    /// the rest stay transparent.
    /// </summary>
    private static Texture2D Draw(bool blue)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[64 * 64];
        Color32 colour = blue ? new(89, 186, 255, 255) : new(255, 127, 192, 255);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                var point = new Vector2(x + .5f, y + .5f);
                // Distance from the pixel centre to the segment from (ax, ay) to (bx, by), found
                // by projecting onto the segment and clamping to its ends.
                float Line(float ax, float ay, float bx, float by)
                {
                    var edge = new Vector2(bx - ax, by - ay);
                    var offset = point - new Vector2(ax, ay);
                    return (offset - edge * Mathf.Clamp01(Vector2.Dot(offset, edge) / edge.sqrMagnitude)).magnitude;
                }
                var center = blue ? new Vector2(24, 24) : new Vector2(32, 41);
                float distance = Mathf.Abs((point - center).magnitude - 15f);
                // Texture rows start at the bottom, so the male arrow points to the upper right
                // and the female cross hangs below its ring.
                if (blue)
                {
                    distance = Mathf.Min(distance, Line(35, 35, 55, 55));
                    distance = Mathf.Min(distance, Line(38, 55, 55, 55));
                    distance = Mathf.Min(distance, Line(55, 55, 55, 38));
                }
                else
                {
                    distance = Mathf.Min(distance, Line(32, 26, 32, 7));
                    distance = Mathf.Min(distance, Line(22, 16, 42, 16));
                }
                pixels[y * 64 + x] = distance < 3.5f ? colour : distance < 6 ? new(15, 14, 22, 236) : default;
            }
        }
        texture.SetPixels32(pixels);
        // Builds mipmaps and then frees the CPU-side copy, so the pixels can no longer be read.
        texture.Apply(true, true);
        return texture;
    }

    internal static void Clear()
    {
        foreach (RawImage image in icons.Values)
            if (image) Object.Destroy(image.gameObject);
        icons.Clear();
        if (male) Object.Destroy(male);
        if (female) Object.Destroy(female);
        // Resetting next lets the following Refresh run at once.
        next = 0;
    }
}
