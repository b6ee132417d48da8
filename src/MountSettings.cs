/*
 * Keeps the accepted mount document and its raw text, loads it from the host file, and applies
 * admin species edits and owner per-creature edits guarded by revision stamps. LoadHost reads and
 * optionally expands the file, refuses changes to species that currently carry nearby riders, and
 * passes the text to Accept. Accept adds companion species, reuses unchanged placement objects,
 * collects changed species names and reports them to the runtime. A client species save goes
 * through SaveSpecies to the Server RPC, which runs ApplySpecies, rewrites the file and replies
 * through Client. Install must run before SaveSpecies, which sends through the registered RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Jotunn.Entities;
using Jotunn.Managers;
using RenbeNor;

namespace RenbeNor;
/// <summary>Complete validated snapshot with an object identity for world-mutation checks.</summary>
internal static class MountSettings
{
    internal static string Raw { get; private set; } = "";
    internal static MountDocument Current { get; private set; }
    private static CustomRPC rpc;
    /// <summary>
    /// Per-sender unscaled time before which further species saves from that peer are ignored.
    /// </summary>
    private static readonly Dictionary<long,float> nextSave=new();
    private static string FileName => Path.Combine(Plugin.DirectoryPath,"Mounts.yaml");
    internal static void Install()
    { rpc=NetworkManager.Instance.AddRPC("KT_MountEdit1", Server, Client); }
    internal static void Clear()
    { Current=null; Raw=""; hostSource=null; nextSave.Clear(); }
    internal static void Accept(string text)
    {
        // Identical text that is already accepted skips parsing and runtime notification.
        if (Raw==text && Current!=null) return;
        var document=MountDocument.Parse(text);
        // Lox and Asksvin get a fitted horizontal profile only when the document lacks them and
        // their prefab exists. A failed fit logs a warning and leaves that species out.
        if (MountAccess.ManagedSource!=null && document.Enabled && ZNetScene.instance)
        {
            foreach(var name in new[]{"Lox","Asksvin"})
            {
                if (document.Species.ContainsKey(name)) continue;
                var prefab=ZNetScene.instance.GetPrefab(name);
                if (!prefab) continue;
                try { var fit=PackReview.FitBody(prefab,"Horizontal",true); fit.CargoRows=2; document.Species.Add(name,fit); }
                catch(FormatException e) { Plugin.Log.LogWarning(name+" companion mount unavailable: "+e.Message); }
            }
        }
        var dirty=new HashSet<string>(StringComparer.Ordinal);
        // New behaviour is signalled on the first accept, when mounts switch on, or when a species
        // is added.
        var enables=Current==null || (document.Enabled && !Current.Enabled);
        var assignments=Current==null || Current.Enabled != document.Enabled || Current.IndividualOverrides != document.IndividualOverrides;
        if (Current!=null)
        {
            foreach(var pair in Current.Species)
            {
                // Unchanged species are detected by comparing serialized text, and the old object
                // is kept in that case. Removed or edited species go into the dirty set: if only
                // Lox changed, dirty is {"Lox"}.
                if (document.Species.TryGetValue(pair.Key, out var incoming) &&
                    MountDocument.Encode(incoming)==MountDocument.Encode(pair.Value)) document.Species[pair.Key]=pair.Value;
                else dirty.Add(pair.Key);
            }
            foreach (var key in document.Species.Keys) if (!Current.Species.ContainsKey(key)) { enables=true; dirty.Add(key); }
        }
        // Current is replaced before PolicyChanged so the runtime sees the new document.
        Current=document; Raw=text;
        MountRuntime.PolicyChanged(enables,assignments,dirty);
    }
    /// <summary>
    /// The exact host file text last accepted. It lets LoadHost skip unchanged files and lets
    /// ApplySpecies detect edits made on disk.
    /// </summary>
    private static string hostSource;
    internal static void LoadHost()
    {
        // On any failure the previous document stays in force. If none has been accepted yet, the
        // embedded defaults are accepted instead.
        try
        {
            if (!File.Exists(FileName)) Plugin.WriteFile(FileName, MountDocument.Defaults());
            if (new FileInfo(FileName).Length>256*1024) throw new FormatException("Mount file too large.");
            // An unchanged file returns before expansion, so Standalone.ExpandMounts is not
            // re-run.
            var source=File.ReadAllText(FileName); if (source==hostSource) return;
            var text=Standalone.Riding
                ? Standalone.ExpandMounts(source, ZNetScene.instance.GetPrefabNames(), PackReview.Fit,
                    warning=>Plugin.Log.LogWarning("Ground profile skipped: "+warning))
                : source;
            var incoming=MountDocument.Parse(text);
            // A species blocks the reload when its profile changes or disappears, or when Enabled
            // or IndividualOverrides toggles, and it currently has a nearby rider.
            if (Current!=null) foreach(var pair in Current.Species)
                if ((incoming.Enabled!=Current.Enabled || incoming.IndividualOverrides!=Current.IndividualOverrides ||
                     !incoming.Species.TryGetValue(pair.Key,out var next) ||
                     MountDocument.Encode(next)!=MountDocument.Encode(pair.Value)) &&
                    HasRider(pair.Key)) throw new InvalidOperationException("Dismount "+pair.Key+" before changing its profile.");
            // hostSource is updated only after Accept succeeds, so a failed parse leaves the file
            // to be read again next time.
            Accept(text); hostSource=source; if(Plugin.Ready) Plugin.MountRevision();
        }
        catch(Exception e) { Plugin.Log.LogWarning("Mount configuration: "+e.GetBaseException().Message); if(Current==null) Accept(MountDocument.Defaults()); }
    }
    /// <summary>
    /// Pages through the species' ZDOs until the query reports completion, and throws if the cursor
    /// stops advancing. A mount counts as ridden when its ride key is set and a player character
    /// whose UserID equals the mount's user value is within 20 m, that is sqrMagnitude under 400.
    /// </summary>
    private static bool HasRider(string species)
    {
        var mounts=new List<ZDO>(); int from=0;
        while (true)
        {
            var before=from;
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(species,mounts,ref from)) break;
            if (from==before) throw new InvalidOperationException("World rider query could not advance.");
        }
        var players=ZNet.instance.GetAllCharacterZDOS();
        return mounts.Exists(d=>d.GetString("KT.Ride.v1","").Length!=0 &&
            players.Exists(p=>p.m_uid.UserID==d.GetLong(ZDOVars.s_user,0L) && (p.GetPosition()-d.GetPosition()).sqrMagnitude<20*20));
    }
    /// <summary>
    /// Base64 SHA-256 of the UTF-8 text, used as a revision stamp that editors send back.
    /// </summary>
    internal static string Signature(string value)
    { using (var hash=System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))); }

    internal static void Individual(GroundMount m,long sender,string prior,string raw)
    {
        void Reply(string message) => m.View.InvokeRPC(sender,"KT_FitResult1",message);
        // Only the owner of the creature data handles the edit. Malformed requests are dropped
        // without a reply.
        if (m.Data==null || !m.Data.IsOwner() || raw==null || raw.Length>4096) return;
        if (m.Occupied || !m.Allowed(MountAccess.Sender(sender)) ||
            !m.Profile(out var basic) || !Current.IndividualOverrides || prior != IndividualStamp(m,basic))
        { Reply("Placement rejected. Check permission, rider and revision, then reopen the editor."); return; }
        if (UnityEngine.Time.unscaledTime<m.NextEdit) { Reply("Wait briefly before saving another placement."); return; }
        // The half-second cooldown is set before validation, so failed attempts also count.
        m.NextEdit=UnityEngine.Time.unscaledTime+.5f;
        try
        {
            // An empty string reverts to the species placement. It is stored as "", which Resolve
            // treats as no override.
            var placement=raw.Length==0 ? basic : MountDocument.Decode(raw);
            if (placement.Posture != basic.Posture) throw new FormatException("Individual posture must match its species.");
            using(var fit=new MountFit(m.Body,placement,true)) if(!fit.Safe(m.Body)) throw new FormatException("Unsafe mount size or seat.");
            m.Data.Set("KT.Placement.v1",raw); m.Refresh(); Reply("Individual placement saved.");
        } catch(Exception e) { Reply(e.GetBaseException().Message); }
    }

    /// <summary>
    /// Combines the species encoding with the stored override, so either a species edit or another
    /// individual save invalidates an open editor.
    /// </summary>
    internal static string IndividualStamp(GroundMount m,MountPlacement basic)
    { return Signature(MountDocument.Encode(basic)+"|"+m.Data.GetString("KT.Placement.v1","")); }

    /// <summary>
    /// On the server, exceptions reach the caller. A client instead sends species, prior and raw in
    /// the order Server reads them.
    /// </summary>
    internal static void SaveSpecies(string species,string prior,string raw)
    {
        if (ZNet.instance.IsServer()) ApplySpecies(species,prior,raw);
        else { var pkg=new ZPackage(); pkg.Write(species); pkg.Write(prior); pkg.Write(raw); rpc.SendPackage(ZNet.instance.GetServerPeer().m_uid,pkg); }
    }

    /// <summary>
    /// Checks run in order: stamp, riders, decode, posture, reference fit, then an unchanged disk
    /// file, all before anything is written.
    /// </summary>
    private static void ApplySpecies(string species,string prior,string raw)
    {
        if (Current==null || !Current.Enabled || !Current.Species.TryGetValue(species,out var basic) ||
            Signature(MountDocument.Encode(basic))!=prior) throw new InvalidOperationException("Profile changed. Reopen the editor.");
        if (HasRider(species)) throw new InvalidOperationException("Dismount this species before saving.");
        var placement=MountDocument.Decode(raw);
        if (placement.Posture != basic.Posture) throw new FormatException("Change species posture in the host file.");
        MountFit.ValidateReference(ZNetScene.instance.GetPrefab(species),placement);
        if (File.ReadAllText(FileName)!=hostSource) throw new IOException("Mounts.yaml changed on disk. Run kt_reload first.");
        // The override is applied twice: to Raw, which may be expanded, for the live document, and
        // to hostSource for the file, so expansion results are not written to disk.
        var merged=WithOverride(Raw,species,placement);
        var next=WithOverride(hostSource,species,placement);
        Plugin.WriteFile(FileName,next); hostSource=next;
        Accept(merged); Plugin.MountRevision();
    }

    /// <summary>
    /// The text is regenerated from the parsed objects and parsed once more to prove it is
    /// accepted. The source's formatting and YAML comments are not kept.
    /// </summary>
    internal static string WithOverride(string source,string species,MountPlacement placement)
    { var document=MountDocument.Parse(source); document.Species[species]=placement; var text=MountDocument.Encode(document); MountDocument.Parse(text); return text; }

    private static IEnumerator Server(long sender,ZPackage packet)
    {
        var peer=ZNet.instance.GetPeer(sender);
        // Requires a ready admin peer and a packet of at most 4608 bytes. Other requests get no
        // reply.
        if (Plugin.Ready && ZNet.instance.IsServer() && peer!=null && peer.IsReady() &&
            ZNet.instance.IsAdmin(peer.m_socket.GetHostName()) && packet.Size()<=4608)
        {
            // Saves inside the one-second window are dropped silently, and the window is renewed
            // before the save is tried.
            if(nextSave.TryGetValue(sender,out var until)&&UnityEngine.Time.unscaledTime<until) yield break;
            nextSave[sender]=UnityEngine.Time.unscaledTime+1f;
            string message;
            try { ApplySpecies(packet.ReadString(),packet.ReadString(),packet.ReadString()); message="Species placement saved."; }
            catch(Exception e) { message=e.GetBaseException().Message; }
            var answer=new ZPackage(); answer.Write(message); rpc.SendPackage(sender,answer);
        }
    }
    private static IEnumerator Client(long sender,ZPackage packet)
    {
        // Only replies from the server peer and under 2048 bytes are shown.
        if (ZNet.instance.GetServerPeer()?.m_uid==sender && packet.Size()<2048) MountRuntime.Message(packet.ReadString());
        yield break;
    }
}
