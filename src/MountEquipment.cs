/*
 * Registers four tack items as clones of the native Lox saddle item, each with its own recipe,
 * icon and a stack size of one. It also builds the 3D models used for icons and fitted previews.
 * Register runs when vanilla prefabs become available and then unsubscribes. Add creates each item
 * and keeps the native riding saddle mesh for Model to reuse. Fits decides which items suit a
 * mount's posture, and Item looks items up by ID.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Path = System.IO.Path;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace RenbeNor {
  internal static partial class MountEquipment {
    /// <summary>
    /// Item IDs, used both as prefab names and as registry keys.
    /// </summary>
    internal const string Makeshift = "Dordetor_MakeshiftSaddle";
    internal const string Riding = "Dordetor_RidingSaddle";
    internal const string Carrier = "Dordetor_BackCarrier";
    internal const string Bags = "Dordetor_Saddlebags";
    private static Material leather, wood;
    private static readonly Dictionary<string, ItemDrop> registered =
      new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
    /// <summary>
    /// Native saddle mesh data captured while Riding registers and reused by Model; it stays null
    /// if that mesh is missing or degenerate.
    /// </summary>
    private static Mesh ridingMesh; private static Material[] ridingMaterials;
    private static Quaternion ridingRotation; private static Vector3 ridingScale;

    internal static ItemDrop Item(string id) =>
      id != null && registered.TryGetValue(id, out var value) ? value : null;

    /// <summary>
    /// Saddlebags fit any posture. A Vertical mount takes only the back carrier, and other mounts
    /// take only the two saddles.
    /// </summary>
    internal static bool Fits(string id, string posture) => id == Bags ||
      (posture == "Vertical" ? id == Carrier : id == Makeshift || id == Riding);

    /// <summary>
    /// The native saddle from the Lox prefab's Tameable, or null if any link in that chain is
    /// missing.
    /// </summary>
    internal static Sadle NativeSaddle => ZNetScene.instance
      .GetPrefab("Lox")?.GetComponent<Tameable>()?.m_saddle;
    internal static string NativePose =>
      NativeSaddle?.m_attachAnimation ?? "attach_chair";

    /// <summary>
    /// Makeshift is added first because its material loads the tack art that later items may use. A
    /// failing item stops the rest and is logged. The handler unsubscribes in finally, so it runs
    /// once even on failure.
    /// </summary>
    internal static void Register() {
      try {
        Add(Makeshift, "Makeshift Saddle", "A simple pad for a ground mount.", 6, 2);
        Add(Riding, "Riding Saddle", "A braced saddle for a ground mount.", 10, 4);
        Add(Carrier, "Back Carrier", "A framed seat for an upright mount.", 8, 8);
        Add(Bags, "Saddlebags", "Fitted cargo for a ground mount. Open with the riding shortcut or kt_cargo.", 8, 2);
        MountCargo.Register();
      } catch (Exception e) {
        Plugin.Log.LogError(
          "Mount equipment registration: " + e.GetBaseException().Message);
      } finally {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
      }
    }
    private static void Add(
      string id,
      string name,
      string description,
      int hide,
      int timber
    ) {
      var manager = PrefabManager.Instance;
      // Refuses an ID that already has a prefab, e.g. when registration runs a second time.
      if (manager.GetPrefab(id)) throw new InvalidOperationException(
        "Equipment ID already registered: " + id);
      var prefab = manager.CreateClonedPrefab(id, manager.GetPrefab("SaddleLox")); if (!prefab) throw new InvalidOperationException(
        "Missing native SaddleLox item."); var item = prefab.GetComponent<ItemDrop>();
      // Replaces the clone's shared data with a shallow MemberwiseClone, called through reflection
      // because that method is protected, so the icon and stack-size changes below go to a
      // separate object.
      item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)HarmonyLib
        .AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(
          item.m_itemData.m_shared, null);
      var attach = prefab.transform.Find("attach");
      var renderer = attach
        ? attach.Find("Cube")?.GetComponent<MeshRenderer>() : null;
      if (!renderer) throw new InvalidOperationException(
        "SaddleLox item mesh changed.");
      if (id == Makeshift) TackArt.Load(renderer.sharedMaterial);
      GameObject preview;
      // A riding mesh with non-degenerate bounds is kept for Model, and no preview is built, so
      // the native icon stays unless tack art replaces it. Otherwise the cube is hidden and a
      // built model becomes the icon source.
      if (id == Riding && renderer.TryGetComponent<MeshFilter>(out var filter) &&
          filter.sharedMesh && filter.sharedMesh.bounds.size.sqrMagnitude > .00001f) {
        ridingMesh = filter.sharedMesh; ridingMaterials =
          renderer.sharedMaterials; ridingRotation =
          renderer.transform.localRotation; ridingScale = renderer.transform.localScale;
        preview = null;
      } else {
        renderer.enabled = false; preview = Model(attach, id, true);
      }
      if (TackArt.Supports(id)) {
        var art = TackArt.Icon(id); if (art) item.m_itemData.m_shared.m_icons = new[] {
          art
        };
      }
      var config = new ItemConfig {
        Name = name, Description = description, CraftingStation = "piece_workbench",
        MinStationLevel = 1, Requirements = new[] {
          new RequirementConfig("LeatherScraps", hide, 0, true),
          new RequirementConfig("Wood", timber, 0, true)
        }
      };
      if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false, config)))
        throw new InvalidOperationException("Could not register " + id);
      // A stack size of one keeps each saddle a single item.
      item.m_itemData.m_shared.m_maxStackSize = 1; registered.Add(id, item);
      // A rendered icon is tried only when no tack art applies, a preview exists and a graphics
      // device is present, which rules out headless servers. A render failure keeps the native
      // icon.
      if (TackArt.Supports(id) || !preview || SystemInfo.graphicsDeviceType ==
          UnityEngine.Rendering.GraphicsDeviceType.Null) return;
      try {
        var icon = RenderManager.Instance.Render(preview);
        if (icon) item.m_itemData.m_shared.m_icons = new[] { icon };
      } catch (Exception e) {
        Plugin.Log.LogWarning("Using native saddle icon for " + id + ": " + e.Message);
      }
    }

    /// <summary>
    /// A plain box of the given size under parent at position, in wood or, when false, leather.
    /// It has no collider, so it never blocks the mount or rider.
    /// </summary>
    internal static void Block(Transform parent, Vector3 position, Vector3 size, bool wooden) {
      var block = GameObject.CreatePrimitive(PrimitiveType.Cube); block.name = "Block";
      UnityEngine.Object.Destroy(block.GetComponent<Collider>()); block.layer = parent.gameObject.layer;
      block.transform.SetParent(parent, false); block.transform.localPosition = position;
      block.transform.localScale = size; block.GetComponent<MeshRenderer>().sharedMaterial = wooden ? wood : leather;
    }

    /// <summary>
    /// Builds a visual under parent, on the parent's layer: tack art where supported, else the
    /// captured riding mesh, else simple blocks. centered is used only on the tack-art path.
    /// </summary>
    internal static GameObject Model(
      Transform parent,
      string id,
      bool centered = false
    ) {
      var root = new GameObject(id + " visual"); root.layer =
        parent.gameObject.layer; root.transform.SetParent(parent, false);
      if (TackArt.Supports(id)) { TackArt.Attach(root, id, centered); } else if (id ==
        Riding && ridingMesh) {
        var art = new GameObject("Riding saddle mesh"); art.layer = root.layer;
        art.transform.SetParent(root.transform, false); var bounds =
          ridingMesh.bounds; var size = Vector3.Scale(bounds.size, ridingScale);
        // Scales the mesh so its largest scaled dimension is 0.65 m; e.g. a peak of 1.3 gives a
        // factor of 0.5, and the 0.001 floor avoids division by zero. The position offset moves
        // the rotated, scaled bounds centre onto the root.
        var peak = Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        var scale = ridingScale * (.65f / Mathf.Max(.001f, peak)); art.transform.localRotation =
          ridingRotation; art.transform.localScale = scale; art.transform.localPosition =
          -(ridingRotation * Vector3.Scale(bounds.center, scale)); art.AddComponent<
          MeshFilter>().sharedMesh = ridingMesh; art.AddComponent<MeshRenderer>()
          .sharedMaterials = ridingMaterials;
      } else {
        // Fallback shape: a flat pad plus a back piece, which is taller for the carrier (0.46
        // against 0.2).
        Block(root.transform, Vector3.zero, new Vector3(.55f, .12f, .57f), false);
        Block(
          root.transform, new Vector3(0f, .11f, -.24f),
          new Vector3(.5f, id == Carrier ? .46f : .2f, .09f), true);
      }
      return root;
    }
  }
}
