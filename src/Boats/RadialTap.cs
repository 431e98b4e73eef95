/*
 * Two Harmony patches on the radial menu share the static Filling and FillingFor fields.
 * RadialTap's prefix sets them while the menu is filled for a boat with spots and a local player.
 * Its postfix and finalizer clear them, so RadialTapOne acts only on CallContextAction calls made
 * during that filling. After filling, the postfix selects the slot for the command the boat asks
 * for. Any exception logs one warning and leaves the game's behaviour in place.
 */
using System;
using HarmonyLib;

namespace Boats
{
    /// <summary>
    /// When the radial menu is filled for a boat with spots, preselects the command the boat
    /// asks for at the player's position.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_Radial), "SetCurrentEntityData")]
    [HarmonyPriority(Priority.High)]
    public static class RadialTap
    {
        static bool warned;
        /// <summary>
        /// Non-null only between the prefix and the postfix or finalizer of SetCurrentEntityData.
        /// </summary>
        internal static EntityVBoat Filling;
        internal static EntityPlayerLocal FillingFor;

        static void Prefix(Entity __0, EntityAlive __1)
        {
            var boat = __0 as EntityVBoat;
            // Both a boat with spots and a local player are needed. Otherwise Filling is set to
            // null, so a value left over from an earlier call cannot carry over.
            Filling = boat != null && boat.HasSpots && __1 is EntityPlayerLocal ? boat : null;
            FillingFor = Filling != null ? (EntityPlayerLocal)__1 : null;
        }

        static void Postfix(XUiC_Radial __instance, Entity __0, EntityAlive __1)
        {
            // Cleared first, so the selection code below runs with both fields already null.
            Filling = null;
            FillingFor = null;
            try
            {
                var boat = __0 as EntityVBoat;
                if (boat == null) return;
                var player = __1 as EntityPlayerLocal;
                if (player == null || !boat.HasSpots) return;
                var ctx = __instance.context as XUiC_Radial.RadialContextEntity;
                if (ctx == null || ctx.EntityFocused != boat) return;

                int pick = -1;
                string command = boat.TapCommand(player);
                if (command != null)
                {
                    // Finds the first command whose id matches, then a menu slot whose state is
                    // true and which points at that command. The outer loop stops once a slot is
                    // found.
                    for (int c = 0; c < ctx.Commands.Length && pick < 0; c++)
                    {
                        if (ctx.Commands[c].commandId != command) continue;
                        for (int m = 0; m < __instance.menuItem.Length; m++)
                        {
                            if (__instance.menuItemState[m] && __instance.menuItem[m].CommandIndex == c) { pick = m; break; }
                        }
                    }
                }
                // With no match, the first slot whose state is true is used; pick stays -1 when
                // there is none.
                if (pick < 0)
                {
                    for (int m = 0; m < __instance.menuItemState.Length; m++)
                    {
                        if (__instance.menuItemState[m]) { pick = m; break; }
                    }
                }
                __instance.selectedIndex = pick;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; Log.Warning("[Boats] E on a boat runs the game's default (its menu changed on this build): " + e.Message); }
            }
        }

        /// <summary>
        /// Runs even when filling threw, so the fields are never left set; returning the exception
        /// unchanged lets it propagate.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            Filling = null;
            FillingFor = null;
            return __exception;
        }
    }

    /// <summary>
    /// While a boat's radial menu is being filled, runs the selected command only if the boat
    /// allows it, and otherwise closes the menu.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_Radial), "CallContextAction")]
    public static class RadialTapOne
    {
        static bool warned;

        static bool Prefix(XUiC_Radial __instance)
        {
            EntityVBoat boat = RadialTap.Filling;
            // Outside a boat's menu filling, the game runs the action as usual.
            if (boat == null) return true;
            try
            {
                int index = __instance.selectedIndex;
                var ctx = __instance.context as XUiC_Radial.RadialContextEntity;
                if (ctx == null || ctx.EntityFocused != boat || index < 0 || index >= __instance.menuItem.Length) return true;
                int command = __instance.menuItem[index].CommandIndex;
                // Out-of-range commands and commands the boat allows fall through to the game.
                // Only a refused command closes the menu and skips the original.
                if (command < 0 || command >= ctx.Commands.Length || boat.TapRuns(RadialTap.FillingFor, ctx.Commands[command].commandId)) return true;
                __instance.Close();
                return false;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; Log.Warning("[Boats] E on a boat with one thing to do runs it wherever you look (the menu changed on this build): " + e.Message); }
                // On failure it returns true, so the game's action still runs.
                return true;
            }
        }
    }
}
