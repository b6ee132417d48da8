/*
 * Carries a creature or egg record through the birth, hatch and growth steps so that each step
 * produces its output once. The owner of the source record checks it with Resolve. On the host it
 * commits at once; otherwise it sends the source id, stage and lineage token to the host. The host
 * resolves the record again, checks that the sender owns it and that the token matches, then
 * Commits by creating a persistent output record backed by a receipt file. It echoes the packet
 * back, and the owner's Finish then advances the litter or destroys the replaced source. Receipts
 * named by token and stage let a repeated commit reconcile to the earlier output instead of
 * creating a second one.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RenbeNor;

internal static class BirthTransactions
{
    /// <summary>
    /// Set by Install; Request and OnServer send through it, so Install must run before either is
    /// called.
    /// </summary>
    private static CustomRPC rpc;
    /// <summary>
    /// Receipt ids already warned about, so a source held on every retry logs once until Clear
    /// empties the set.
    /// </summary>
    private static readonly HashSet<string> reported = new HashSet<string>();

    internal static void Install() =>
        rpc = NetworkManager.Instance.AddRPC(
            "RenbeNorLifecycle1",
            OnServer,
            OnClient);

    internal static void Clear() => reported.Clear();

    /// <summary>
    /// Decides whether the source is due for the stage and yields the lineage of the output to
    /// create. Birth reads the pregnancy lineage and picks one individual by litter index. Hatch
    /// and growth read the record's own lineage and carry it forward unchanged.
    /// </summary>
    private static bool Resolve(
        ZDO source,
        LifeStage stage,
        out Lineage child)
    {
        child = null;
        // A due time of zero or less counts as unset, and one after Reproduction.Now is not yet
        // due.
        if (!OffspringProviders.Available || source == null ||
            !Enum.IsDefined(typeof(LifeStage), stage) ||
            source.GetLong("KT.Due.v1") <= 0L ||
            source.GetLong("KT.Due.v1") > Reproduction.Now)
            return false;

        bool birth = stage == LifeStage.Birth;
        // The lineage must parse for this world's UID and agree with the species biology profile:
        // custom, same adult and offspring names, and an egg flag that matches egg-laying mode.
        if (!Lineage.TryRead(source.GetString(
                birth ? "KT.Pregnancy.v1" : "KT.Lineage.v1"),
                ZNet.instance.GetWorldUID(),
                out Lineage parent) ||
            !SpeciesRegistry.Biology.TryGetValue(
                parent.Species.GetStableHashCode(),
                out BiologyProfile profile) ||
            !profile.Custom ||
            profile.Adult != parent.Adult ||
            profile.Offspring != parent.Child ||
            parent.Egg != (profile.Mode == BirthMode.EggLaying))
            return false;

        // Every stage except hatch needs health above zero; the default of 1 lets a record with no
        // stored health pass.
        if (stage != LifeStage.Hatch &&
            source.GetFloat(ZDOVars.s_health, 1f) <= 0f)
            return false;

        if (birth)
        {
            int index = source.GetInt("KT.LitterIndex.v1");
            // The uint cast makes a negative index fail the same test as one past the end, e.g.
            // Count 3 admits only 0, 1 and 2. The mother must also be a tamed female of the
            // lineage's species.
            if ((uint)index >= parent.Count ||
                source.GetPrefab() != parent.Species.GetStableHashCode() ||
                !source.GetBool(ZDOVars.s_tamed) ||
                !BiologyRuntime.SavedSex(source, out BiologicalSex sex) ||
                sex != BiologicalSex.Female)
                return false;
            child = parent.Individual(index);
        }
        else
        {
            // The stored pending value must name this exact stage, so a hatch request on a record
            // pending growth is refused.
            if (source.GetInt("KT.Pending.v1") != (int)stage)
                return false;
            if (stage == LifeStage.Growth &&
                !OffspringProviders.GrowthReady(source))
                return false;
            if (stage == LifeStage.Hatch &&
                (!parent.Egg ||
                 source.GetPrefab() !=
                    "Dordetor_NeckEgg".GetStableHashCode()))
                return false;
            // Growth applies only to the child prefab made by the step before it: hatch for egg
            // lines, birth otherwise.
            if (stage == LifeStage.Growth &&
                (source.GetPrefab() !=
                    parent.Child.GetStableHashCode() ||
                 source.GetInt("KT.CreatedStage.v1") !=
                    (parent.Egg ? (int)LifeStage.Hatch
                                 : (int)LifeStage.Birth)))
                return false;
            child = parent;
        }
        return true;
    }

    /// <summary>
    /// Writes id, stage and token in the order TryReadPacket reads them back.
    /// </summary>
    internal static ZPackage Packet(ZDOID source, LifeStage stage, string token)
    {
        var package = new ZPackage();
        package.Write(source);
        package.Write((int)stage);
        package.Write(token);
        return package;
    }

    /// <summary>
    /// Parses the packet and finds the record locally; fails if the plugin is not ready or this
    /// peer does not know the id.
    /// </summary>
    private static bool Read(
        ZPackage package,
        out ZDO source,
        out LifeStage stage,
        out string token)
    {
        source = null;
        if (!TryReadPacket(package, out ZDOID id, out stage, out token) ||
            !Plugin.Ready)
            return false;
        source = ZDOMan.instance.GetZDO(id);
        return source != null;
    }

    /// <summary>
    /// Accepts only an unread package of exactly the expected size that is fully consumed, with a
    /// known stage and a token in GUID "N" form. Read errors of the caught kinds yield false rather
    /// than propagating.
    /// </summary>
    internal static bool TryReadPacket(
        ZPackage package,
        out ZDOID id,
        out LifeStage stage,
        out string token)
    {
        id = ZDOID.None;
        stage = default;
        token = null;
        if (package == null || package.GetPos() != 0 || package.Size() != 49)
            return false;
        try
        {
            id = package.ReadZDOID();
            stage = (LifeStage)package.ReadInt();
            token = package.ReadString();
            return id != ZDOID.None &&
                Enum.IsDefined(typeof(LifeStage), stage) &&
                package.GetPos() == package.Size() &&
                Guid.TryParseExact(token, "N", out _);
        }
        catch (Exception error) when (
            error is System.IO.IOException ||
            error is FormatException ||
            error is ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the current owner of the source starts a step. Without a server peer nothing is sent,
    /// and nothing happens until Request is called again.
    /// </summary>
    internal static void Request(ZDO source, LifeStage stage)
    {
        if (!source.IsOwner() ||
            !Resolve(source, stage, out Lineage child))
            return;
        if (ZNet.instance.IsServer())
        {
            if (Commit(source, stage, child))
                Finish(source, stage, child.Token);
            return;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server != null)
            rpc.SendPackage(server.m_uid,
                Packet(source.m_uid, stage, child.Token));
    }

    /// <summary>
    /// Host handler. The sender must be a ready peer that currently owns the source, and its token
    /// must equal the one the host derives, so the host commits only the offspring it computes
    /// itself. The reply goes out only after Commit succeeds.
    /// </summary>
    private static IEnumerator OnServer(long sender, ZPackage package)
    {
        if (ZNet.instance && ZNet.instance.IsServer())
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null && peer.IsReady())
                try
                {
                    if (Read(package, out ZDO source, out LifeStage stage,
                            out string token) &&
                        source.GetOwner() == sender &&
                        Resolve(source, stage, out Lineage child) &&
                        child.Token == token &&
                        Commit(source, stage, child))
                        rpc.SendPackage(sender,
                            Packet(source.m_uid, stage, token));
                }
                catch (Exception error) when (
                    error is System.IO.IOException ||
                    error is FormatException ||
                    error is ArgumentException)
                {
                }
        }
        yield break;
    }

    private static IEnumerator OnClient(long sender, ZPackage package)
    {
        // Only a reply from the server peer is used, and only while this peer still owns the
        // source.
        if (ZNet.instance && !ZNet.instance.IsServer() &&
            ZNet.instance.GetServerPeer()?.m_uid == sender &&
            Read(package, out ZDO source, out LifeStage stage,
                out string token) &&
            source.IsOwner())
            Finish(source, stage, token);
        yield break;
    }

    /// <summary>
    /// Resolves again and compares tokens, so a late or repeated reply whose state has already
    /// moved on does nothing.
    /// </summary>
    private static void Finish(ZDO source, LifeStage stage, string token)
    {
        if (!source.IsOwner() ||
            !Resolve(source, stage, out Lineage parent) ||
            parent.Token != token)
            return;
        if (stage == LifeStage.Birth)
        {
            // With Count 2, index 0 advances to 1; at index 1, next is 2, and the pregnancy string
            // is cleared instead.
            int next = source.GetInt("KT.LitterIndex.v1") + 1;
            if (next >= parent.Count)
                source.Set("KT.Pregnancy.v1", "");
            else
                source.Set("KT.LitterIndex.v1", next);
            return;
        }
        // Hatch and growth replace the source, whose instance is destroyed only where this peer
        // owns the view.
        ZNetView view = ZNetScene.instance.FindInstance(source);
        if (view && view.IsOwner())
            view.Destroy();
    }

    /// <summary>
    /// Creates the output for the stage under a receipt stored per world. Returns true when a new
    /// output is made or an existing receipt reconciles, and false when the step is held by a
    /// pause, a missing prefab or any exception.
    /// </summary>
    private static bool Commit(
        ZDO source,
        LifeStage stage,
        Lineage parent)
    {
        // With token T and stage value 2 the id is "T-2". It names the receipt file and is stamped
        // on the output.
        string id = parent.Token + "-" + (int)stage;
        ZDO output = null;
        try
        {
            string directory = System.IO.Path.Combine(
                Plugin.DirectoryPath,
                "Lifecycle",
                parent.World.ToString("X16"));
            string receipt = System.IO.Path.Combine(
                directory,
                id + ".receipt");
            string encoded = parent.Encode();
            // A later stage requires the earlier stage's receipt to exist and to look up a record
            // for this same encoded lineage: hatch for the growth of an egg line, birth otherwise.
            if (stage != LifeStage.Birth)
            {
                LifeStage prior = stage == LifeStage.Growth && parent.Egg
                    ? LifeStage.Hatch
                    : LifeStage.Birth;
                string priorReceipt = System.IO.Path.Combine(
                    directory,
                    parent.Token + "-" + (int)prior + ".receipt");
                if (!System.IO.File.Exists(priorReceipt) ||
                    BirthLedger.Lookup(priorReceipt, null, encoded) ==
                        ZDOID.None)
                    throw new System.IO.InvalidDataException(
                        "The preceding stage has no matching host lineage " +
                        "receipt.");
            }
            // An existing receipt means this step was reserved before. Reconcile checks that the
            // earlier output still exists, is persistent, has the expected prefab and carries this
            // receipt id. Success returns true without a second spawn, and failure throws, holding
            // the source.
            if (System.IO.File.Exists(receipt))
            {
                if (BirthLedger.Reconcile(
                        receipt,
                        source.m_uid,
                        encoded,
                        previous =>
                        {
                            ZDO result = ZDOMan.instance.GetZDO(previous);
                            return result != null && result.Persistent &&
                                result.GetPrefab() ==
                                    parent.Output(stage)
                                        .GetStableHashCode() &&
                                result.GetString("KT.Receipt.v1") == id;
                        }))
                    return true;
                throw new System.IO.InvalidDataException(
                    "Reserved result or source identity could not be " +
                    "verified.");
            }
            // A paused or legacy pregnancy holds the birth before any receipt is written.
            if (stage == LifeStage.Birth &&
                (LegacyGuard.Pregnancy(source) ||
                 OffspringProviders.BreedingPaused(source)))
                return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(
                parent.Output(stage));
            if (!prefab || !prefab.TryGetComponent(out ZNetView sample))
                return false;
            Vector3 position = source.GetPosition();
            // A newborn is placed 1.2 units behind the mother and 0.25 up; other stages appear
            // where the source stands.
            if (stage == LifeStage.Birth)
                position += source.GetRotation() * Vector3.back * 1.2f +
                    Vector3.up * 0.25f;

            // The receipt is reserved before the record is filled. If a later step throws, the
            // catch removes the unfinished record while the receipt stays, so the next attempt
            // goes through Reconcile.
            output = ZDOMan.instance.CreateNewZDO(position);
            BirthLedger.Reserve(receipt, source.m_uid, output.m_uid, encoded);
            output.SetType(sample.m_type);
            output.SetDistant(sample.m_distant);
            output.SetRotation(source.GetRotation());
            output.Set("KT.Lineage.v1", encoded);
            output.Set("KT.CreatedStage.v1", (int)stage);
            // An egg birth stores the lineage in a new custom-data dictionary built from the
            // existing entries instead of writing into the existing one, as a single item.
            if (stage == LifeStage.Birth && parent.Egg)
            {
                ItemDrop.ItemData item =
                    prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_customData =
                    new Dictionary<string, string>(item.m_customData)
                    {
                        ["RenbeNor.Lineage.v1"] = encoded
                    };
                item.m_stack = 1;
                ItemDrop.SaveToZDO(item, output);
            }
            else
            {
                output.Set(BiologyRuntime.SexKey, (int)parent.Sex);
                // Growth keeps the young creature's own level with a floor of 1, e.g. 0 becomes 1.
                // Birth and hatch take the lineage level.
                output.Set(
                    ZDOVars.s_level,
                    stage == LifeStage.Growth
                        ? Math.Max(
                            1,
                            source.GetInt(ZDOVars.s_level, parent.Level))
                        : parent.Level);
                output.Set(ZDOVars.s_tamed, true);
                // Only birth and hatch outputs get a due time for their next step; the grown
                // result gets none.
                if (stage != LifeStage.Growth)
                    output.Set("KT.Due.v1", Reproduction.After(parent.Growth));
                OffspringProviders.Prepare(stage, source, output, parent);
                if (stage == LifeStage.Growth)
                    RideBridge.Growth(source, output, prefab.name);
            }
            output.Set("KT.Receipt.v1", id);
            // Persistent is set last, so the catch still treats the record as unfinished when
            // anything before it throws.
            output.SetPrefab(prefab.name.GetStableHashCode());
            output.Persistent = true;
            BiologyApi.Publish(parent, stage, source, output);
            return true;
        }
        catch (Exception error)
        {
            // Removes only a record this peer created, still owns and never made persistent.
            if (output != null && !output.Persistent && output.IsOwner())
                ZDOMan.instance.DestroyZDO(output);
            if (reported.Add(id))
                Plugin.Log.LogWarning(
                    "Holding lifecycle source " + source.m_uid +
                    " for " + id + ": " +
                    error.GetBaseException().Message);
            return false;
        }
    }
}
