/*
 * Lets a player briefly open stranded saddlebag cargo after the host approves. The console command
 * sends the hovered carrier's id to the host, or authorizes directly when run on the host.
 * Authorize rate-limits each sender and checks the vault prefab, its cargo id and that the
 * sender's character is near. It then lets Permitted choose between the one live mount owner and
 * the stored keeper. A grant lasts 30 seconds and is recorded on the host, the requester and the
 * vault's owner. Allows answers whether a grant is live, and expired grants and retry windows are
 * purged at most every 30 seconds.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RenbeNor;

internal static class CargoRecovery
{
    /// <summary>
    /// Reflective access to ZDOMan's private id-to-record dictionary, so Authorize can scan every
    /// known record.
    /// </summary>
    internal static readonly AccessTools.FieldRef<
            ZDOMan,
            Dictionary<ZDOID, ZDO>> Records =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>(
            "m_objectsByID");
    /// <summary>
    /// Per sender, the time until which further requests are ignored.
    /// </summary>
    private static readonly Dictionary<long, float> retryAfter =
        new Dictionary<long, float>();
    /// <summary>
    /// Expiry times in unscaled time, keyed by vault id and player id.
    /// </summary>
    private static readonly Dictionary<(ZDOID vault, long actor), float>
        grants = new Dictionary<(ZDOID vault, long actor), float>();
    private static float nextCleanup;
    private static CustomRPC rpc;

    internal static void Install()
    {
        rpc = NetworkManager.Instance.AddRPC(
            "DordetorCargoRecovery1",
            Server,
            Client);
        new Terminal.ConsoleCommand(
            "kt_cargo_recover",
            "Authorize physical access to stranded saddlebags for 30 seconds",
            args =>
            {
                Player player = Player.m_localPlayer;
                GameObject hover = player
                    ? player.GetHoverObject()
                    : null;
                CargoCarrier carrier = hover
                    ? hover.GetComponentInParent<CargoCarrier>()
                    : null;
                if (!carrier)
                {
                    args.Context.AddString(
                        "Aim at the physical saddlebags.");
                    return;
                }
                ZPackage packet = MountCargo.RequestPacket(
                    carrier.GetComponent<ZNetView>().GetZDO().m_uid,
                    null);
                // The host grants under its own UID without a network round trip.
                if (ZNet.instance.IsServer())
                    Authorize(ZNet.GetUID(), packet);
                else
                    rpc.SendPackage(
                        ZNet.instance.GetServerPeer().m_uid,
                        packet);
                // Printed at once; the grant itself arrives only if the host approves.
                args.Context.AddString(
                    "Use the bags after the host grants access.");
            });
    }

    internal static void Clear()
    {
        grants.Clear();
        retryAfter.Clear();
        nextCleanup = 0f;
    }

    /// <summary>
    /// Keys are collected first because removing from a Dictionary while enumerating it throws. An
    /// entry whose time equals now counts as expired.
    /// </summary>
    internal static void RemoveExpired<TKey>(
        Dictionary<TKey, float> entries,
        float now)
    {
        List<TKey> expired = null;
        foreach (KeyValuePair<TKey, float> entry in entries)
            if (entry.Value <= now)
                (expired ?? (expired = new List<TKey>()))
                    .Add(entry.Key);
        if (expired != null)
            foreach (TKey key in expired)
                entries.Remove(key);
    }

    /// <summary>
    /// Runs a full purge at most once per 30 seconds however often it is called.
    /// </summary>
    private static void Cleanup(float now)
    {
        if (now < nextCleanup)
            return;
        nextCleanup = now + 30f;
        RemoveExpired(grants, now);
        RemoveExpired(retryAfter, now);
    }

    /// <summary>
    /// An expired grant found here is removed at once instead of waiting for Cleanup.
    /// </summary>
    internal static bool Allows(ZDOID vault, long actor)
    {
        var key = (vault, actor);
        if (!grants.TryGetValue(key, out float expires))
            return false;
        if (Time.unscaledTime < expires)
            return true;
        grants.Remove(key);
        return false;
    }

    /// <summary>
    /// Zero mount sources, or one without a live owner, defers to the keeper. One source with owner
    /// 7 admits only actor 7. Two or more sources, or actor 0, admit no one.
    /// </summary>
    internal static bool Permitted(
        int sources,
        long liveOwner,
        long keeper,
        long actor)
    {
        if (actor == 0L || sources > 1)
            return false;
        long authority = sources == 1 && liveOwner != 0L
            ? liveOwner
            : keeper;
        return authority == actor;
    }

    private static void Authorize(long sender, ZPackage packet)
    {
        if (!Plugin.Ready || packet.Size() != 12)
            return;
        float now = Time.unscaledTime;
        Cleanup(now);
        if (retryAfter.TryGetValue(sender, out float retryWindow) &&
            now < retryWindow)
            return;
        // The window is set before any validation, so even a rejected request blocks that sender
        // for 4 seconds.
        retryAfter[sender] = now + 4f;
        ZDOID id = packet.ReadZDOID();
        ZDO vault = ZDOMan.instance.GetZDO(id);
        if (vault == null ||
            vault.GetPrefab() !=
                "Dordetor_SaddlebagCargo".GetStableHashCode())
            return;
        string cargo = vault.GetString("KT.CargoId.v1");
        if (!MountCargo.Valid(cargo))
            return;

        // The sender's character is the record whose id user and owner both equal the sender. A
        // squared distance of 25 limits it to 5 units from the vault.
        ZDO actor = ZNet.instance.GetAllCharacterZDOS().Find(candidate =>
            candidate.m_uid.UserID == sender &&
            candidate.GetOwner() == sender);
        if (actor == null ||
            (actor.GetPosition() - vault.GetPosition()).sqrMagnitude > 25f)
            return;
        long playerId = actor.GetLong(ZDOVars.s_playerID);
        int mountSources = 0;
        long liveOwner = 0L;
        // Scanning stops at the second match, since Permitted rejects more than one source.
        // liveOwner only matters when exactly one was found.
        foreach (ZDO candidate in Records(ZDOMan.instance).Values)
        {
            if (candidate.GetString("KT.CargoId.v1") != cargo ||
                candidate.GetString("KT.Bags.v1") != "Dordetor_Saddlebags")
                continue;
            liveOwner = candidate.GetLong("DordetorCompanions.Owner");
            if (++mountSources > 1)
                break;
        }
        // Authority is compared with the player id stored on the character, not the network sender
        // id.
        if (!Permitted(
                mountSources,
                liveOwner,
                vault.GetLong("KT.CargoKeeper.v1"),
                playerId))
            return;

        Grant(vault.m_uid, playerId);
        var response = new ZPackage();
        response.Write(vault.m_uid);
        response.Write(playerId);
        long host = ZNet.GetUID();
        long storageOwner = vault.GetOwner();
        // The vault's owner also gets the grant, unless it is the host, which Grant already
        // updated, or the requester, which the next send covers.
        if (storageOwner != 0L && storageOwner != host &&
            storageOwner != sender)
            rpc.SendPackage(storageOwner, response);
        if (sender != host)
            rpc.SendPackage(sender, response);
    }

    /// <summary>
    /// Records the grant on this peer and tells the local player only when the grant is for them.
    /// </summary>
    private static void Grant(ZDOID id, long actor)
    {
        float now = Time.unscaledTime;
        Cleanup(now);
        grants[(id, actor)] = now + 30f;
        if (Player.m_localPlayer &&
            Player.m_localPlayer.GetPlayerID() == actor)
            MountRuntime.Message(
                "Recovery authorized. Use the saddlebags.");
    }

    private static IEnumerator Server(long sender, ZPackage packet)
    {
        if (ZNet.instance && ZNet.instance.IsServer() &&
            (ZNet.instance.GetPeer(sender)?.IsReady() ?? false))
            Authorize(sender, packet);
        yield break;
    }

    private static IEnumerator Client(long sender, ZPackage packet)
    {
        // Accepted only from the server peer and only at the size of the vault id plus player id
        // that Authorize writes.
        if (ZNet.instance && !ZNet.instance.IsServer() &&
            ZNet.instance.GetServerPeer()?.m_uid == sender &&
            packet.Size() == 20)
            Grant(packet.ReadZDOID(), packet.ReadLong());
        yield break;
    }
}
