/*
 * at load, creates one Harmony instance and applies each patch class on its own, so one failure
 * cannot stop the others. Afterwards it checks whether this mod's postfix actually landed on the
 * game's spawn-position code. It records the result in PlacementPatched, which the console command
 * reads, and logs the mod version alongside the game build.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LorviRia.Compat;

namespace Boats
{
    // loads the mod: applies its patches and reports whether launching onto water works on
    // this game build.
    public class BoatsMod : IModApi
    {
        // the game builds this mod was written and built for.
        public const string SupportedGameVersions = "V3.2.0-V3.5.0";
        /// <summary>
        /// also the owner id Patched looks for, so both uses must stay the same string.
        /// </summary>
        public const string HarmonyId = "com.lorviria.boats";

        // whether the placement patch is in. without it the mod still reads and places boats,
        // it just cannot launch them onto water.
        public static bool PlacementPatched;

        // the game calls this once when the mod loads.
        public void InitMod(Mod _modInstance)
        {
            try
            {
                var _harmony = new Harmony(HarmonyId);

                // each patch is applied on its own: one that no longer fits this game build must
                // not cost the ones that still do.
                foreach (Type _type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
                {
                    try
                    {
                        _harmony.CreateClassProcessor(_type).Patch();
                    }
                    catch (Exception _e)
                    {
                        // prefers the inner exception, since failures raised during patching can
                        // arrive wrapped in an outer one.
                        Log.Warning("[Boats] " + _type.Name + " is off on this game build (" + (_e.InnerException ?? _e).Message + "); the rest of Boats works.");
                    }
                }

                // checked after every patch has been tried, so it reflects what really took
                // effect.
                PlacementPatched = Patched();
                Log.Out("[Boats] v" + Version() + " for game " + SupportedGameVersions + " loaded on " +
                    (Constants.cVersionInformation != null ? Constants.cVersionInformation.LongString : "an unknown build") +
                    (PlacementPatched ? "." : ". Launching onto water is OFF (the game's placement code has changed); boats can still be put down on the bank."));
            }
            catch (Exception _e)
            {
                GameLog.Error("[Boats] failed to start: " + _e);
            }
        }

        // whether this mod has a postfix on the game's placement code.
        private static bool Patched()
        {
            MethodInfo _method = AccessTools.Method(typeof(ItemActionSpawnVehicle), "CalcSpawnPosition");
            if (_method == null)
            {
                return false;
            }
            // null when nothing patches the method.
            Patches _patches = Harmony.GetPatchInfo(_method);
            if (_patches == null)
            {
                return false;
            }
            foreach (Patch _patch in _patches.Postfixes)
            {
                // a postfix that another Harmony id put on the same method does not count.
                if (_patch.owner == HarmonyId)
                {
                    return true;
                }
            }
            return false;
        }

        // the mod's own version, for the log and the console.
        public static string Version()
        {
            try
            {
                var _v = Assembly.GetExecutingAssembly().GetName().Version;
                return _v.Major + "." + _v.Minor + "." + _v.Build;
            }
            catch
            {
                // any failure reading the version shows "?".
                return "?";
            }
        }
    }
}
