/*
 * Runs a single in-game window that edits one tame's placement, either for that animal alone or
 * for its whole species. Open checks that the tame can be edited, gathers the body's rig bone
 * paths and takes over input. Update watches range and rebuilds a throttled live preview whenever
 * an edit marks the draft dirty. OnGUI draws the controls, which change the draft in place. Save
 * re-runs the preview checks before writing, and Close restores the cursor and tears the editor
 * down.
 */
using BepInEx;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace RenbeNor {
  internal sealed class MountEditor : MonoBehaviour {
    /// <summary>
    /// The one open editor: Open closes any earlier one before setting this, and OnGUI draws only
    /// the instance stored here.
    /// </summary>
    private static MountEditor active;
    private GroundMount mount;
    /// <summary>
    /// draft is what the window edits; baseline is what Reset and Defaults restore; basic is the
    /// profile as resolved at load, used for the save stamp and to detect an unchanged individual
    /// fit.
    /// </summary>
    private MountPlacement draft, baseline, basic;
    private MountFit preview;
    private Transform exitMarker;
    private string reference, stamp, boneInput;
    /// <summary>
    /// Text mirrors of the selected group's three axes and of the three scalars, kept apart from
    /// the floats so half-typed input survives between frames.
    /// </summary>
    private readonly string[] numbers = new string[3];
    private readonly string[] scalarText = new string[3];
    private string[] paths;
    private int group;
    /// <summary>
    /// invalid is recomputed on every Draw and disables Save while a shown field is unparsable or
    /// out of range; dirty asks Update for a preview rebuild.
    /// </summary>
    private bool species, dirty, invalid, admin, inputLocked;
    private float refreshAt;
    private Rect window;
    /// <summary>
    /// Cursor state captured in Open and restored by Close.
    /// </summary>
    private CursorLockMode priorLock;
    private bool priorCursor;
    private string feedback = "";
    private static readonly string[] labels = {
      "Saddle", "Saddle rotation", "Model scale", "Rider seat",
      "Rider rotation", "Interaction", "Interaction bounds",
      "Dismount", "Cargo"
    };
    private static readonly string[] scalars = { "Exit radius", "Minimum height", "Maximum height" };

    /// <summary>
    /// Throws when the target cannot be edited. Once the editor object exists, any failure closes
    /// it before rethrowing, and Close undoes input blocking only if that step was reached.
    /// </summary>
    internal static void Open(GroundMount m) {
      if (m == null || !m.Profile(out _) || !m.Allowed(Player.m_localPlayer) || m.Occupied)
        throw new InvalidOperationException(
          "Look at an eligible, unridden tame within reach.");
      Close();
      var g = new GameObject("KT Mount Placement");
      var e = g.AddComponent<MountEditor>(); active = e;
      try {
        e.mount = m;
        // Each skinned bone below the body becomes a slash-joined path relative to the body, e.g.
        // Body/Spine/Neck gives Spine/Neck. The sorted set removes duplicates and gives the bone
        // buttons a stable order.
        var bones = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var r in m.Body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
          foreach (var t in r.bones)
            if (t && t.IsChildOf(m.Body.transform) && t != m.Body.transform) {
              var parts = new Stack<string>();
              for (var n = t; n != m.Body.transform; n = n.parent) parts.Push(n.name);
              bones.Add(string.Join("/", parts));
            }
        e.paths = bones.ToArray();
        e.admin = ZNet.instance.LocalPlayerIsAdminOrHost();
        // With individual overrides off, only species edits remain, and those need admin or host
        // rights.
        e.species = !MountRuntime.Policy.IndividualOverrides;
        if (e.species && !e.admin)
          throw new InvalidOperationException("Individual overrides are disabled by the host.");
        e.window = new Rect(28, 55, 650, 465);
        e.priorLock = Cursor.lockState; e.priorCursor = Cursor.visible;
        e.LoadDraft();
        // Input is blocked only after the draft loads; inputLocked records this so Close restores
        // the cursor only when it was changed.
        GUIManager.BlockInput(true); e.inputLocked = true;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
      } catch { Close(); throw; }
    }
    /// <summary>
    /// Rebuilds all editing state for the current mode and discards unsaved edits. Species mode
    /// edits the plain species profile, and individual mode edits the animal's effective fit. The
    /// stamp taken here is sent with Save. Reset uses the shipped species default when one exists,
    /// else the loaded profile.
    /// </summary>
    private void LoadDraft() {
      mount.Profile(out basic);
      reference = MountDocument.Encode(species ? basic : mount.Effective(basic));
      stamp = species ? MountSettings.Signature(MountDocument.Encode(basic))
        : MountSettings.IndividualStamp(mount, basic);
      var d = MountDocument.Parse(MountDocument.Defaults());
      baseline = species && d.Species.TryGetValue(mount.Species, out var b) ? b : basic;
      SetDraft(MountDocument.Decode(reference));
    }
    private void SetDraft(MountPlacement p) {
      draft = p; boneInput = p.Bone; Fields(); dirty = true;
    }
    /// <summary>
    /// Refills text only for the selected group, so it must follow every group switch or
    /// programmatic value change.
    /// </summary>
    private void Fields() {
      for (var i = 0; i < 3; i++) { numbers[i] = Fmt(draft.Vectors[group][i]); scalarText[i] = Fmt(Scalar(i)); }
      invalid = false;
    }
    /// <summary>
    /// Uses the invariant culture and at most three decimals, e.g. 1.23456 shows as 1.235 and 2 as
    /// 2.
    /// </summary>
    private static string Fmt(float value) =>
      value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Index order matches scalars: 0 is exit radius (Clearance), 1 is minimum height and 2 is
    /// maximum height.
    /// </summary>
    private float Scalar(int i) =>
      i == 0 ? draft.Clearance : i == 1 ? draft.MinHeight : draft.MaxHeight;
    private void Scalar(int i, float v) {
      if (i == 0) draft.Clearance = v; else if (i == 1) draft.MinHeight = v;
      else draft.MaxHeight = v;
    }
    /// <summary>
    /// Closes once the body is gone, the player leaves range, someone mounts, or the profile no
    /// longer resolves.
    /// </summary>
    private void Update() {
      if (!mount.Body || !Player.m_localPlayer || !mount.Near(Player.m_localPlayer) ||
          mount.Occupied || !mount.Profile(out _)) { Close(); return; }
      if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
      // Rebuilds at most once per 0.15 s of unscaled time, so it still works while the game is
      // paused and a slider drag doesn't rebuild every frame. Edits in between stay dirty until
      // the delay passes.
      if (!dirty || Time.unscaledTime < refreshAt) return;
      dirty = false; refreshAt = Time.unscaledTime + 0.15f;
      // A failed check drops the preview entirely and shows the innermost exception message in the
      // window.
      try { Preview(); feedback = ""; }
      catch (Exception e) { preview?.Dispose(); preview = null; feedback = e.GetBaseException().Message; }
    }
    private void Preview() {
      draft.Validate();
      // The fit object is rebuilt only when the bone path changes; other edits are applied to the
      // existing one.
      if (preview == null || preview.Path != draft.Bone) {
        preview?.Dispose(); preview = null;
        preview = new MountFit(mount.Body, draft, true);
        preview.Show(draft.Posture == "Vertical"
          ? MountEquipment.Carrier : MountEquipment.Riding, true);
        // Marker blocks show the seat, the interaction point and, through a child of the
        // interaction, the dismount origin.
        MountEquipment.Block(preview.Seat, Vector3.zero,
          new Vector3(.14f, .25f, .14f), true);
        MountEquipment.Block(preview.Interaction, Vector3.zero,
          new Vector3(.12f, .12f, .12f), true);
        exitMarker = new GameObject("Exit preview").transform;
        exitMarker.SetParent(preview.Interaction, false);
        MountEquipment.Block(exitMarker, Vector3.zero, new Vector3(.22f, .06f, .22f), true);
      }
      preview.Apply(draft);
      exitMarker.position = preview.ExitOrigin;
      // Throwing here puts the message in the window and makes Save refuse the draft.
      if (!preview.Safe(mount.Body))
        throw new FormatException("Seat, rig or body is outside safe fit limits.");
    }
    private void OnGUI() {
      if (active != this) return;
      window = GUI.Window(
        GetInstanceID(), window, Draw, "Mount placement  ·  " + mount.Species);
    }
    private void Draw(int id) {
      var wasSpecies = species;
      // Individual is selectable only when the host allows overrides, and Species only for admins.
      // A mode change reloads the draft and drops unsaved edits.
      GUI.enabled = MountRuntime.Policy.IndividualOverrides;
      if (GUI.Toggle(new Rect(16, 30, 115, 24), !species, "Individual", "Button"))
        species = false;
      GUI.enabled = admin;
      if (GUI.Toggle(new Rect(136, 30, 115, 24), species, "Species", "Button"))
        species = true;
      GUI.enabled = true;
      if (wasSpecies != species) LoadDraft();
      GUI.Label(new Rect(16, 70, 100, 24), "Bone or path");
      var bone = GUI.TextField(new Rect(123, 68, 289, 25), boneInput, 180);
      if (bone != boneInput) { boneInput = bone; draft.Bone = bone; dirty = true; }
      if (GUI.Button(new Rect(417, 68, 28, 25), new GUIContent("‹", "Previous rig bone")))
        CycleBone(-1);
      if (GUI.Button(new Rect(450, 68, 28, 25), new GUIContent("›", "Next rig bone")))
        CycleBone(1);
      if (GUI.Button(new Rect(485, 68, 145, 25), "Cycle seat pose")) {
        draft.Pose = draft.Pose == "attach_chair" ? "native" : "attach_chair"; dirty = true;
      }
      GUI.Label(new Rect(485, 94, 145, 22), draft.Pose);
      var next = GUI.SelectionGrid(new Rect(15, 104, 440, 70), group, labels, 3);
      if (next != group) { group = next; Fields(); }
      // Cleared on every frame and set again by any failing field below, so Save follows the
      // current text of the shown fields.
      invalid = false;
      // value is the draft's own array, so slider, text and reset edits below write straight into
      // the draft.
      var value = draft.Vectors[group];
      for (var i = 0; i < 3; i++) {
        var y = 187 + i * 32;
        // Groups 1 and 4 are rotations in degrees and group 2 is a scale factor; the other groups
        // are metres.
        GUI.Label(new Rect(18, y, 80, 24), "XYZ"[i] + "  " + (group == 1 || group == 4 ? "deg" : group == 2 ? "×" : "m"));
        var slider = GUI.HorizontalSlider(new Rect(83, y + 8, 280, 18), value[i], MountPlacement.Low(group), MountPlacement.High(group));
        // The slider also updates the text, so the text field below sees no change that frame and
        // keeps the slider value.
        if (Mathf.Abs(slider - value[i]) > .0001f) { value[i] = slider; numbers[i] = Fmt(slider); dirty = true; }
        var typed = GUI.TextField(new Rect(377, y, 90, 24), numbers[i], 12);
        Numeric(typed, ref numbers[i], MountPlacement.Low(group), MountPlacement.High(group), ref value[i]);
        if (GUI.Button(new Rect(477, y, 68, 24), new GUIContent("Reset", "Restore this axis from the default"))) {
          value[i] = baseline.Vectors[group][i]; Fields(); dirty = true;
        }
      }
      if (GUI.Button(new Rect(552, 187, 80, 56), "Reset\ngroup")) { Array.Copy(baseline.Vectors[group], value, 3); Fields(); dirty = true; }
      for (var i = 0; i < 3; i++) {
        var x = 16 + i * 205;
        GUI.Label(new Rect(x, 293, 150, 23), new GUIContent(scalars[i] + " (m)", "Metres measured in the game world"));
        var scalar = Scalar(i);
        var typed = GUI.TextField(new Rect(x, 318, 94, 24), scalarText[i], 12);
        // Limits are 0.25–0.8 m for exit radius, 0.3–10 m for minimum height and 0.3–12 m for
        // maximum height. The value is written back on every frame but changes only when valid new
        // text arrived.
        Numeric(typed, ref scalarText[i], i == 0 ? .25f : .3f, i == 0 ? .8f : i == 1 ? 10 : 12, ref scalar); Scalar(i, scalar);
        if (GUI.Button(new Rect(x + 98, 318, 62, 24), "Reset")) { Scalar(i, i == 0 ? baseline.Clearance : i == 1 ? baseline.MinHeight : baseline.MaxHeight); Fields(); dirty = true; }
      }
      GUI.Label(new Rect(16, 349, 610, 28), invalid ? "Enter numbers within the permitted range." : feedback);
      // Loads baseline through its text form and marks the draft dirty.
      if (GUI.Button(new Rect(16, 385, 95, 28), "Defaults")) SetDraft(MountDocument.Decode(MountDocument.Encode(baseline)));
      if (GUI.Button(new Rect(117, 385, 85, 28), "Import")) FileAction(false);
      if (GUI.Button(new Rect(208, 385, 85, 28), "Export")) FileAction(true);
      GUI.enabled = !invalid;
      if (GUI.Button(new Rect(405, 385, 105, 28), "Save")) Save();
      GUI.enabled = true;
      if (GUI.Button(new Rect(520, 385, 110, 28), "Cancel")) Close();
      // Only the 26-pixel title strip drags the window, so the controls below stay clickable.
      GUI.DragWindow(new Rect(0, 0, 650, 26));
    }
    /// <summary>
    /// An unlisted bone has index -1, so the next button picks the first path. The double modulo
    /// keeps negative sums in range, e.g. with 5 paths, stepping back from index 0 gives (−1 % 5 +
    /// 5) % 5 = 4, the last.
    /// </summary>
    private void CycleBone(int step) {
      if (paths.Length == 0) return;
      var i = Array.IndexOf(paths, boneInput);
      boneInput = paths[((i + step) % paths.Length + paths.Length) % paths.Length];
      draft.Bone = boneInput; dirty = true;
    }
    /// <summary>
    /// Bad or out-of-range text only sets invalid and leaves the value alone; e.g. "1,5" fails
    /// under the invariant culture, and the negated range test also rejects NaN. A valid value is
    /// taken only when the text changed this frame, so stale text doesn't overwrite slider or reset
    /// values.
    /// </summary>
    private void Numeric(
      string input,
      ref string text,
      float lo,
      float hi,
      ref float value
    ) {
      var changed = text != input; text = input;
      if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !(parsed >= lo && parsed <= hi)) { invalid = true; return; }
      if (changed) { value = parsed; dirty = true; }
    }
    /// <summary>
    /// Both directions use one file per species in the plugin directory. Errors, including a
    /// missing file, become feedback text.
    /// </summary>
    private void FileAction(bool export) {
      try {
        var path = Path.Combine(
          Plugin.DirectoryPath, "Placement-" + mount.Species + ".yaml");
        if (export) { draft.Validate(); Plugin.WriteFile(path, MountDocument.Encode(draft)); }
        else {
          // The size is checked before the file is read, and anything over 8192 bytes is refused.
          if (new FileInfo(path).Length > 8192) throw new FormatException("Placement file too large.");
          SetDraft(MountDocument.Decode(File.ReadAllText(path)));
        }
        feedback = Path.GetFileName(path);
      } catch (Exception e) { feedback = e.GetBaseException().Message; }
    }
    /// <summary>
    /// Runs Preview first, so a draft that fails validation or the fit limits is not saved. Species
    /// edits go to shared settings, and individual edits go over RPC with the load-time stamp. The
    /// RPC sends an empty string when the draft encodes the same as the resolved profile. On
    /// failure the window stays open and shows the error.
    /// </summary>
    private void Save() {
      try {
        Preview();
        var value = MountDocument.Encode(draft);
        if (species) MountSettings.SaveSpecies(mount.Species, stamp, value);
        else mount.View.InvokeRPC(
          "KT_SetFit1", stamp,
          value == MountDocument.Encode(basic) ? "" : value);
        Close();
      } catch (Exception e) { feedback = e.GetBaseException().Message; }
    }
    /// <summary>
    /// Clears active before teardown, so a repeated call returns at once; Unity's null check also
    /// covers an editor that was already destroyed.
    /// </summary>
    internal static void Close() {
      if (!active) return;
      var a = active; active = null;
      a.preview?.Dispose();
      if (a.inputLocked) {
        GUIManager.BlockInput(false);
        Cursor.lockState = a.priorLock; Cursor.visible = a.priorCursor;
      }
      Destroy(a.gameObject);
    }
  }
}
