/*
 * A Harmony postfix on the vehicle spawner's position check. For boat entity classes it moves the
 * placement onto the water surface under the player's look ray and redoes the room check there. If
 * no surface is found, or terrain is hit first, the game's own position and result stand. The
 * exception is a class marked water-only, which is refused instead. Boat and water-only answers
 * are cached by class name.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Boats
{
    /// <summary>
    /// Puts a boat being placed onto the water surface the player looks at, and checks
    /// there is room for it there. Boats marked water-only cannot be placed anywhere else.
    /// </summary>
    [HarmonyPatch(typeof(ItemActionSpawnVehicle), "CalcSpawnPosition")]
    public static class Placement
    {
        const float SpawnLift = 0.25f;
        const float OriginAboveSurface = 0.22f;
        static bool faulted;

        /// <summary>
        /// Keyed by entity class name, filled on first lookup and never cleared.
        /// </summary>
        static readonly Dictionary<string, bool> boats = new Dictionary<string, bool>();
        static readonly Dictionary<string, bool> waterOnly = new Dictionary<string, bool>();

        static void Postfix(ItemActionSpawnVehicle __instance, ref Vector3 position, ref bool __result)
        {
            try
            {
                OnWater(__instance, ref position, ref __result);
            }
            catch (Exception e)
            {
                if (!faulted)
                {
                    faulted = true;
                    // Only the first failure is logged, with the whole exception; the game's own
                    // result is kept.
                    LorviRia.Compat.GameLog.Error("[Boats] launching onto water does not work on this game build (boats can still be put down the game's way): " + e);
                }
            }
        }

        static void OnWater(ItemActionSpawnVehicle _action, ref Vector3 _position, ref bool _result)
        {
            if (!IsBoat(_action.entityToSpawn)) return;
            World world = GameManager.Instance.World;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            if (player == null) return;

            Ray look = player.GetLookRay();
            Vector3 size = _action.vehicleSize;
            // The search range grows with the vehicle's x size: a size of 3 gives a 7 water march
            // and an 8.5 terrain ray.
            float range = 4f + size.x;
            bool mustFloat = WaterOnly(_action.entityToSpawn);

            Vector3 surface;
            if (!WaterSurface.RayToSurface(world, look, range, out surface))
            {
                if (mustFloat) _result = false;
                return;
            }
            // Terrain nearer than the water surface blocks the look ray, so the water spot is not
            // used.
            if (Voxel.Raycast(world, look, range + 1.5f, 8454144, 69, 0f)
                && (Voxel.voxelRayHitInfo.hit.pos - look.origin).sqrMagnitude < (surface - look.origin).sqrMagnitude)
            {
                if (mustFloat) _result = false;
                return;
            }

            // The origin sits 0.03 below the surface, that is 0.22 - 0.25.
            Vector3 spawn = new Vector3(surface.x, surface.y + OriginAboveSurface - SpawnLift, surface.z);
            // Two horizontal axes set by the look direction: side runs across it and along runs
            // with it.
            Vector3 side = Vector3.Cross(look.direction, Vector3.up).normalized;
            Vector3 along = Vector3.Cross(side, Vector3.up);
            Vector3 centre = spawn - Origin.position;
            // The room box is centred half its height plus SpawnLift above the origin, so its
            // bottom sits 0.22 above the water. With height 1.5 the centre is at surface + 0.97,
            // shifted by Origin.position into the space CheckForSpace is given.
            centre.y += size.y * 0.5f + SpawnLift;
            _position = spawn;
            // Three checks, each leading with a different axis; && stops at the first one that
            // fails.
            _result = _action.CheckForSpace(centre, side, size.z, along, size.x, Vector3.up, size.y)
                && _action.CheckForSpace(centre, along, size.x, side, size.z, Vector3.up, size.y)
                && _action.CheckForSpace(centre, Vector3.up, size.y, side, size.z, along, size.x);
        }

        public static bool WaterOnly(string _entityClassName)
        {
            bool only;
            if (waterOnly.TryGetValue(_entityClassName, out only)) return only;
            EntityClass ec = EntityClass.GetEntityClass(EntityClass.FromString(_entityClassName));
            only = ec != null && ec.Properties != null && ec.Properties.GetBool("BoatsWaterOnly");
            waterOnly[_entityClassName] = only;
            return only;
        }

        public static bool IsBoat(string _entityClassName)
        {
            // Rejected before use because a null key would make the Dictionary throw.
            if (string.IsNullOrEmpty(_entityClassName)) return false;
            bool boat;
            if (boats.TryGetValue(_entityClassName, out boat)) return boat;
            EntityClass ec = EntityClass.GetEntityClass(EntityClass.FromString(_entityClassName));
            boat = ec != null && ec.classname != null && typeof(EntityVBoat).IsAssignableFrom(ec.classname);
            boats[_entityClassName] = boat;
            return boat;
        }
    }
}
