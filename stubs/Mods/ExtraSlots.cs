using System.Runtime.CompilerServices;
// Stand-in for the mod ExtraSlots 1.2.21 (not the mod itself): extra equipment slots other mods find by id, and its
// quiver count for the mod BowsBeforeHoes. Written from GapCloser's code and comments: the types and members
// GapCloser looks up by name, with the shapes it checks, doing that work.
using BepInEx;
using HarmonyLib;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.2.21")]
    public class ExtraSlots : BaseUnityPlugin
    {
        private void Awake()
        {
            Slots.slots = new[] { new Slots.Slot("Quiver"), new Slots.Slot("CustomBelt"), null, new Slots.Slot("Utility") };
            new Harmony("shudnal.ExtraSlots").Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems)),
                postfix: new HarmonyMethod(typeof(Compatibility.BBHCompat.Inventory_CountItems_BBHFix), "Postfix"));
        }
    }

    public static class Slots
    {
        public static Slot[] slots = new Slot[0];

        public class Slot
        {
            public string _id;
            public Slot(string id) { _id = id; }
        }
    }

    public static class API
    {
        public static int TextsBuilt;

        // The slot whose id is the id or "Custom" + id; the ids are built as new texts on each call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Slots.Slot FindSlot(string id)
        {
            foreach (var slot in Slots.slots)
            {
                if (slot == null) continue;
                TextsBuilt++;
                if (string.Concat(slot._id, "") == id || slot._id == "Custom" + id) return slot;
            }
            return null;
        }
    }
}

namespace ExtraSlots.Compatibility
{
    public static class BBHCompat
    {
        public static bool isEnabled;

        public static class Inventory_CountItems_BBHFix
        {
            public static int Runs;

            // Adds the arrows in the quiver slots to every count; the stand-in has no quiver items, so it counts its runs.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Inventory __instance, string name, ref int __result)
            {
                Runs++;
            }
        }
    }
}
