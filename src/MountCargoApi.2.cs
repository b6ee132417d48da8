/*
 * Reports how full a mount's fitted saddlebags are to callers that pass the creature and the
 * viewing player.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenbeNor {
    public static class MountCargoApi {
        public static bool TryGetSummary(Character animal, Player viewer, out int occupied, out int slots)
        {
            occupied = slots = 0;
            var mount = MountRuntime.Known(animal);
            if (mount == null || !mount.Allowed(viewer) || mount.Data.GetString("KT.Bags.v1", "") != "Dordetor_Saddlebags") return false;
            var id = mount.Data.GetString("KT.CargoId.v1", "");
            // With no cargo chest yet, capacity comes from the profile at four slots per row: 2
            // rows give 8 slots and 0 occupied.
            if (id.Length == 0 && mount.Profile(out var p) && p.CargoRows > 0) {
                slots = 4 * p.CargoRows;
                return true;
            }
            // Otherwise the chest must be found and must admit the viewer.
            var carrier = MountCargo.Find(id);
            if (!carrier || !carrier.Allows(viewer)) return false;
            var inventory = carrier.Chest.GetInventory();
            occupied = inventory.NrOfItems();
            slots = inventory.GetWidth() * inventory.GetHeight();
            return true;
        }
    }
}
