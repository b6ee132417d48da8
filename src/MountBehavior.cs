/*
 * Fits a rider frame to a creature's bone, checks that placements fit, finds dismount points, maps
 * summoned prefabs to a species and patches saddle control. A MountFit is built from a live
 * character and a placement. It finds the bone on both the body and the registered reference
 * prefab, and takes the frame's orientation and scale from the reference bone. It then creates
 * Frame, Seat and Interaction children and positions them through Apply. Show attaches models, and
 * Safe, ClearSeat and Exit run physics queries against that state. MountIdentity decides which
 * creatures count and under which species, and Controller rewrites three Sadle methods so those
 * creatures pass the tamed and hungry checks.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RenbeNor {
internal sealed class MountFit : IDisposable {
  internal Transform Frame, Seat, Interaction;
  Transform bone, body;
  GameObject gearModel, bagsModel;
  MountPlacement placement;
  /// <summary>
  /// Reference root scale; RootOffset divides by it so offsets are given in world units at
  /// reference scale. For example, a reference scale of 2 and an offset of 1 give 0.5 locally,
  /// which is 1 on a body of scale 2 and 1.5 on a body of scale 3.
  /// </summary>
  readonly Vector3 referenceRootScale;
  internal readonly string Path;

  internal static Transform Resolve(Transform root, string path) {
    if(!path.StartsWith("@", StringComparison.Ordinal)) return root.Find(path);
    string target = path.Substring(1);
    Transform found = null;
    foreach(SkinnedMeshRenderer mesh in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
      foreach(Transform bone in mesh.bones) if(bone && bone.name == target) {
        if(found && found != bone) return null;
        found = bone;
      }
    }
    return found;
  }
  /// <summary>
  /// The negated comparisons also reject NaN lengths. Only directions are checked, not lengths, and
  /// the triple-product test rejects a mirrored (left-handed) basis.
  /// </summary>
  internal static bool Orthogonal(Vector3 x, Vector3 y, Vector3 z) {
    if(!(x.magnitude > 1e-5f) || !(y.magnitude > 1e-5f) || !(z.magnitude > 1e-5f)) return false;
    x=x.normalized; y=y.normalized; z=z.normalized;
    return Mathf.Abs(Vector3.Dot(x,y)) < .003f && Mathf.Abs(Vector3.Dot(y,z)) < .003f &&
      Mathf.Abs(Vector3.Dot(x,z)) < .003f && Vector3.Dot(Vector3.Cross(x,y), z) > .995f;
  }
  internal static bool BindAxes(Matrix4x4 matrix, out Vector3 x, out Vector3 y, out Vector3 z) {
    x=matrix.MultiplyVector(Vector3.right); y=matrix.MultiplyVector(Vector3.up); z=matrix.MultiplyVector(Vector3.forward);
    return Orthogonal(x,y,z);
  }
  internal static void ValidateReference(GameObject prefab, MountPlacement p) {
    CapsuleCollider col = prefab ? prefab.GetComponent<CapsuleCollider>() : null;
    Transform b = prefab ? Resolve(prefab.transform, p.Bone) : null;
    if(!col || !b) throw new FormatException("Missing reference capsule or attachment bone.");
    var root=prefab.transform;
    // The matrix maps a frame at the bone, oriented like the root, into bone space; the
    // constructor makes the same check.
    if(!BindAxes(b.worldToLocalMatrix * Matrix4x4.TRS(b.position, root.rotation, Vector3.one), out _,out _,out _))
      throw new FormatException("Unsupported reference bone matrix.");
    var localSeat=root.InverseTransformPoint(b.position + root.rotation * MountPlacement.Vec(p.Seat))-col.center;
    Vector3 axis=col.direction==0?Vector3.right:col.direction==1?Vector3.up:Vector3.forward;
    float half=Mathf.Max(0f,col.height*.5f-col.radius);
    // The seat is projected onto the capsule's core segment. With height 4 and radius 1, half is
    // 1, and seat (0,3,0.5) on the y axis gives distance (0,2,0.5), about 2.06, against a limit of
    // 1+max(1.5,2.6)=3.6.
    Vector3 along=axis*Mathf.Clamp(Vector3.Dot(localSeat,axis),-half,half);
    Vector3 distance=localSeat-along;
    if(distance.magnitude>col.radius+Mathf.Max(1.5f,col.height*.65f))
      throw new FormatException("Seat is outside the reference creature's reachable body.");
  }
  internal MountFit(Character c, MountPlacement p, bool preview=false) {
    body=c.transform; Path=p.Bone;
    GameObject reference = ZNetScene.instance.GetPrefab(c.GetComponent<ZNetView>().GetZDO().GetPrefab());
    Transform source = Resolve(reference.transform, p.Bone);
    bone=Resolve(body, p.Bone);
    if(!bone || !source) {
      // The fallback runs for managed creatures only and retries by the last path segment as a
      // bone name, so "Armature/Hips/Spine" becomes "@Spine".
      if(p.Bone.Contains("/") && MountIdentity.Managed(c.GetComponent<ZNetView>().GetZDO())) {
        string tail="@"+p.Bone.Substring(p.Bone.LastIndexOf('/')+1);
        source=Resolve(reference.transform,tail);
        bone=Resolve(body,tail);
      }
    }
    if(!bone || !source) throw new FormatException("Missing or ambiguous bone: "+p.Bone);
    Vector3 axisX, axisY, axisZ;
    // The columns are the reference root's axes in bone space. LookRotation plus their lengths
    // rebuilds that matrix, so at the reference pose the frame matches the root's rotation at unit
    // scale, and it follows the bone when animated.
    if(!BindAxes(source.worldToLocalMatrix *
        Matrix4x4.TRS(source.position, reference.transform.rotation, Vector3.one),
        out axisX, out axisY, out axisZ))
      throw new FormatException("Singular, reflected or sheared reference bone: "+p.Bone);
    referenceRootScale=reference.transform.lossyScale;
    // The negated comparisons also reject NaN scales.
    if(!(referenceRootScale.x>0) || !(referenceRootScale.y>0) || !(referenceRootScale.z>0))
      throw new FormatException("Invalid reference scale.");
    Frame=Child(bone, preview ? "KT Preview Frame" : "KT Mount Frame");
    Frame.localRotation=Quaternion.LookRotation(axisZ, axisY);
    Frame.localScale=new Vector3(axisX.magnitude, axisY.magnitude, axisZ.magnitude);
    Seat=Child(Frame, "KT Rider"); Interaction=Child(body, "KT Interaction");
    Apply(p);
  }
  static Transform Child(Transform parent, string name) {
    Transform child=new GameObject(name).transform; child.SetParent(parent,false); return child;
  }
  /// <summary>
  /// Apply can be repeated to re-place existing models. Non-vertical bags are parented to the gear,
  /// so they follow PlaceGear.
  /// </summary>
  internal void Apply(MountPlacement p) {
    placement=p;
    Seat.localPosition=MountPlacement.Vec(p.Seat);
    Seat.localRotation=Quaternion.Euler(MountPlacement.Vec(p.SeatRotation));
    Interaction.localPosition=RootOffset(p.Interaction);
    if(gearModel) PlaceGear();
    if(bagsModel && p.Posture=="Vertical") bagsModel.transform.localPosition=MountPlacement.Vec(p.Cargo);
  }
  /// <summary>
  /// Expects arrays of at least three elements.
  /// </summary>
  Vector3 RootOffset(float[] v) { return new Vector3(v[0]/referenceRootScale.x,v[1]/referenceRootScale.y,v[2]/referenceRootScale.z); }
  internal Vector3 CargoPosition { get { return Frame.TransformPoint(MountPlacement.Vec(placement.Cargo)); } }
  internal Vector3 ExitOrigin { get { return body.TransformPoint(RootOffset(placement.Exit)); } }
  internal Vector3 InteractionSize { get { return RootOffset(placement.Bounds); } }
  /// <summary>
  /// Vertical bags hang from the frame at Cargo; otherwise they are parented to the gear model.
  /// </summary>
  internal void Show(string gear, bool bags) {
    DestroyModel(ref gearModel); DestroyModel(ref bagsModel);
    gearModel=MountEquipment.Model(Frame, gear, false);
    PlaceGear();
    if(bags) {
      bool vertical = placement.Posture=="Vertical";
      bagsModel=MountEquipment.Model(vertical ? Frame : gearModel.transform, "Dordetor_Saddlebags", vertical);
      if(vertical) bagsModel.transform.localPosition=MountPlacement.Vec(placement.Cargo);
    }
  }
  void PlaceGear() { gearModel.transform.localPosition=MountPlacement.Vec(placement.Saddle);
    gearModel.transform.localRotation=Quaternion.Euler(MountPlacement.Vec(placement.Rotation));
    gearModel.transform.localScale=MountPlacement.Vec(placement.Scale);
  }
  /// <summary>
  /// Deactivating hides the model at once, because Destroy only takes effect at the end of the
  /// frame.
  /// </summary>
  static void DestroyModel(ref GameObject g) { if(g) { g.SetActive(false); UnityEngine.Object.Destroy(g); } g=null; }
  /// <summary>
  /// Seat is destroyed along with its parent Frame. Interaction hangs from the body, so it is
  /// destroyed separately.
  /// </summary>
  public void Dispose() { if(Frame) { Frame.gameObject.SetActive(false); UnityEngine.Object.Destroy(Frame.gameObject); } if(Interaction) UnityEngine.Object.Destroy(Interaction.gameObject); }
  internal bool HasBone { get { return bone && bone.gameObject.activeInHierarchy && Frame && Seat; } }
  /// <summary>
  /// Returns 0 below the minimum height, for NaN and for infinity, and 0.35 at the minimum, rising
  /// to 1 at 1.5 times the minimum. With a minimum of 2, height 2.5 gives 0.35+1.3*0.25=0.675.
  /// </summary>
  internal static float CarryFactor(float height, float minimum) {
    return !(height>=minimum) || float.IsInfinity(height) ? 0 : Math.Min(1f, .35f+1.3f*(height/minimum-1f));
  }
  internal float Capacity(Character c) {
    CapsuleCollider col=c.GetCollider();
    return col is null ? 0 : CarryFactor(col.bounds.size.y,placement.MinHeight);
  }
  /// <summary>
  /// The world-space frame is checked again because the live pose or scale can skew it. The seat
  /// must lie within max(1.5 times the larger of 1 and the body/reference y-scale ratio, 0.65 times
  /// the height) of the collider bounds. With a ratio of 2 and height 2, that is 3.
  /// </summary>
  internal bool Safe(Character c) {
    CapsuleCollider col=c.GetCollider(); if(!HasBone || !col) return false;
    float height=col.bounds.size.y;
    Matrix4x4 world=Frame.localToWorldMatrix;
    Vector3 x=world.MultiplyVector(Vector3.right),y=world.MultiplyVector(Vector3.up),z=world.MultiplyVector(Vector3.forward);
    if(!(CarryFactor(height,placement.MinHeight)>0) || !Orthogonal(x,y,z)) return false;
    return Vector3.Distance(col.bounds.ClosestPoint(Seat.position),Seat.position) <=
      Mathf.Max(1.5f*Mathf.Max(1f,Mathf.Abs(body.lossyScale.y/referenceRootScale.y)),height*.65f);
  }
  internal bool ClearSeat(Player rider) {
    CapsuleCollider col=rider.GetCollider(); if(!col || !Seat) return false;
    // The probe is at least 0.2 wide and 80% of the rider's height, but never shorter than its
    // diameter.
    float radius=Mathf.Max(.2f,Mathf.Max(col.bounds.extents.x,col.bounds.extents.z));
    float height=Mathf.Max(radius*2,col.bounds.size.y*.8f);
    return !Physics.CheckCapsule(Seat.position + Vector3.up*radius,
      Seat.position + Vector3.up*(height-radius),
      radius, Masks.Solid, QueryTriggerInteraction.Ignore);
  }
  /// <summary>
  /// One shared static buffer. A full buffer counts as failure because further hits may be
  /// unreported.
  /// </summary>
  static readonly Collider[] exitHits=new Collider[32];
  static class Masks {
    internal static readonly int Solid=LayerMask.GetMask(new[] {"terrain","piece","Default","static_solid","vehicle"});
    internal static readonly int Floor=LayerMask.GetMask(new[] {"terrain","piece","Default","static_solid","Default_small"});
    internal static readonly int Obstacles=Floor|LayerMask.GetMask(new[] {"character","character_net","vehicle"});
  }
  /// <summary>
  /// Climbs from 8cm above the seat in 15cm steps until 0.25 above the mount's collider top. With a
  /// seat at 1.0 and a top at 2.0, it tries 1.08 to 2.13, eight points. The rider's colliders are
  /// ignored, any collider outside the mount fails at once, and touching only the mount moves the
  /// point up.
  /// </summary>
  bool AboveSeat(Player rider, float radius, float height, out Vector3 point) {
    point=Seat.position+Vector3.up*.08f;
    CapsuleCollider own=body.GetComponent<Character>().GetCollider();
    float limit=own ? Mathf.Max(point.y,own.bounds.max.y+.25f) : point.y;
    for(int attempt=0; attempt<32 && point.y<=limit; attempt++) {
      int count=Physics.OverlapCapsuleNonAlloc(point+Vector3.up*radius,point+Vector3.up*(height-radius),radius,
        exitHits,Masks.Obstacles,QueryTriggerInteraction.Ignore);
      if(count==exitHits.Length) return false;
      bool contact=false;
      for(int i=0;i<count;i++) {
        Transform t=exitHits[i].transform;
        if(t.IsChildOf(rider.transform)) continue;
        if(!t.IsChildOf(body)) return false;
        contact=true;
      }
      if(!contact) return true;
      point.y+=.15f;
    }
    return false;
  }
  /// <summary>
  /// Standing on the mount is tried first. The ground is then tried at the Exit offset rotated by
  /// 0, 90, 180 and 270 degrees in body space, and the first spot that passes wins.
  /// </summary>
  internal bool Exit(Player rider, out Vector3 point) {
    point=default(Vector3);
    if(!rider || !body || !Seat) return false;
    CapsuleCollider rider_col=rider.GetCollider(); if(!rider_col) return false;
    float rider_radius=Mathf.Max(.2f,Mathf.Max(rider_col.bounds.extents.x,rider_col.bounds.extents.z));
    if(AboveSeat(rider,rider_radius,Mathf.Max(rider_radius*2,rider_col.bounds.size.y),out point)) return true;
    float clearance=Mathf.Max(placement.Clearance,rider_radius);
    float height=Mathf.Max(clearance*2,rider_col.bounds.size.y);
    int floor_mask=Masks.Floor, mask=Masks.Obstacles;
    for(int i=0; i<4; i++) {
      Vector3 source=body.TransformPoint(Quaternion.Euler(0,i*90,0) * RootOffset(placement.Exit));
      RaycastHit hit;
      // Casts 5 units down from 2.5 above; normal.y below 0.65 rejects slopes steeper than about
      // 49 degrees.
      if(!Physics.Raycast(source+Vector3.up*2.5f,Vector3.down,out hit,5,floor_mask,QueryTriggerInteraction.Ignore)
          || hit.normal.y<.65f) continue;
      Vector3 foot=hit.point+Vector3.up*.08f;
      if(Physics.CheckCapsule(foot+Vector3.up*clearance,foot+Vector3.up*(height-clearance),clearance,mask,
          QueryTriggerInteraction.Ignore)) continue;
      point=foot; return true;
    }
    return false;
  }
}

internal static class MountIdentity {
  /// <summary>
  /// A null source keeps the prefab, an empty source gives "", and a different source wins. A
  /// self-referencing prefab is checked against the policy overrides, then the table, then kept as
  /// is. For example, source "BMP_NeckFriendly" gives "Neck".
  /// </summary>
  internal static string Counterpart(string prefab, string source, MountDocument policy) {
    if(source==null) return prefab;
    if(source.Length==0) return "";
    if(source!=prefab) return source;
    string overridden;
    if(policy != null && policy.SummonSources != null && policy.SummonSources.TryGetValue(prefab, out overridden))
      return overridden;
    switch(prefab) {
    case "BMP_BjornFriendly": return "Bjorn";
    case "BMP_AsksvinFriendly": return "Asksvin";
    case "BMP_SeekerBruteFriendly": return "SeekerBrute";
    case "BMP_CultistFriendly": return "FenringMage";
    case "BMP_CharredMeleeFriendly": return "Charred_Melee";
    case "BMP_CharredRangeFriendly": return "Charred_Archer";
    case "BMP_NeckFriendly": return "Neck";
    case "BMP_VileFriendly": return "Vile";
    default: return prefab;
    }
  }
  /// <summary>
  /// A missing ManagedSource delegate counts as no source.
  /// </summary>
  internal static string Species(string prefab, ZDO d) { return Counterpart(prefab, MountAccess.ManagedSource == null ? null : MountAccess.ManagedSource(d), MountRuntime.Policy); }
  internal static bool Managed(ZDO d) { return !string.IsNullOrEmpty(MountAccess.ManagedSource == null ? null : MountAccess.ManagedSource(d)); }
  internal static bool Domesticated(ZDO d) { return d!=null && (d.GetBool(ZDOVars.s_tamed,false)||Managed(d)); }
  /// <summary>
  /// Excludes players, bosses, boss-event creatures and event creatures. Beyond that, either the
  /// biology check or managed status admits a creature.
  /// </summary>
  internal static bool Safe(Character c, ZDO d) {
    return c && !(c is Player) && d!=null && !c.m_boss && string.IsNullOrEmpty(c.m_bossEvent) &&
      !d.GetBool(ZDOVars.s_eventCreature,false) && (BiologyRuntime.Safe(c,d)||Managed(d));
  }
[HarmonyPatch]
internal static class Controller {
  [HarmonyTargetMethods]
  internal static IEnumerable<MethodBase> Targets() {
    foreach(string name in new[]{"FixedUpdate","UpdateRiding","UpdateStamina"})
      yield return AccessTools.DeclaredMethod(typeof(Sadle), name);
  }
  /// <summary>
  /// Receives the character that IsTamed was called on, plus the saddle pushed by the transpiler's
  /// ldarg_0. A creature the mod manages passes only if it is the body registered for this saddle.
  /// </summary>
  static bool RidingBody(Character c, Sadle saddle) {
    GroundMount wrapper;
    return c.IsTamed() || (MountRuntime.Controllers.TryGetValue(saddle,out wrapper) &&
      wrapper.Body==(UnityEngine.Object)c && MountIdentity.Managed(wrapper.Data));
  }
  /// <summary>
  /// A static replacement for IsHungry that returns false for a null Tameable.
  /// </summary>
  static bool Hungry(Tameable tame) { return tame && tame.IsHungry(); }
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
    MethodInfo tamed=AccessTools.Method(typeof(Character),"IsTamed");
    MethodInfo hungry=AccessTools.Method(typeof(Tameable),"IsHungry");
    foreach(CodeInstruction op in instructions) {
      if(op.Calls(tamed)) {
        // The labels move onto ldarg_0 so that branches into the call also push the saddle.
        // Without that, the stack would not match RidingBody's two parameters.
        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(op);
        op.opcode=OpCodes.Call; op.operand=AccessTools.Method(typeof(Controller),"RidingBody");
      } else if(op.Calls(hungry)) { op.opcode=OpCodes.Call; op.operand=AccessTools.Method(typeof(Controller),"Hungry"); }
      yield return op;
    }
  }
}
}
}
