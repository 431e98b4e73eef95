/*
 * Two Harmony patches change how the local player moves near boats, and both scan the shared
 * EntityVBoat.Loaded list. WalkIn wraps the controller's FixedMove. Its prefix saves the step
 * height in Harmony's __state and lowers it when a boat is close and in the walking path, and its
 * finalizer puts it back. Climb runs after the game has worked out the ladder flag, and sets it
 * when a boat within 20 of the player reports a ladder at the player's feet. Each patch logs only
 * its first exception and otherwise leaves the game's behaviour as it was.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Boats
{
    /// <summary>
    /// While the player is grounded, walking, near a boat and heading into one, the
    /// controller's step height is lowered for that movement step. It is put back once the
    /// step has run.
    /// </summary>
    [HarmonyPatch(typeof(vp_FPController), "FixedMove")]
    public static class WalkIn
    {
        /// <summary>
        /// Checked on every prefix call; when false, the step height is never touched.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>The vehicle collision layer (layer 21).</summary>
        const int VehicleLayerMask = 1 << 21;
        /// <summary>The step height used while walking into a boat.</summary>
        const float LowStep = 0.1f;

        /// <summary>Radius of the probe spheres cast ahead of the walker.</summary>
        const float Probe = 0.07f;
        /// <summary>
        /// One buffer shared by all three casts; a cast reports at most 16 hits.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Set on the first exception, so the warning is logged only once.
        /// </summary>
        static bool faulted;

        static void Prefix(vp_FPController __instance, out float __state)
        {
            // -1 means nothing was changed. The finalizer restores only values of 0 or more, and a
            // value that really was saved is always above LowStep.
            __state = -1f;
            if (!Enabled) return;
            try
            {
                var cc = __instance.m_CharacterController;
                // Skips when the step is already at or below LowStep. The saved value is therefore
                // always above 0.1, and lowering never stacks on an earlier lowering.
                if (cc == null || !__instance.m_Grounded || __instance.m_StepHeight <= LowStep) return;

                Vector3 want = __instance.m_MotorThrottle + __instance.m_ExternalForce;
                // Only horizontal intent counts; a squared length under 1e-6, a speed under about
                // 0.001, has no direction to probe.
                want.y = 0;
                if (want.sqrMagnitude < 1e-6f) return;

                Vector3 feet = __instance.m_Transform.position;
                // The cheap distance test against loaded boats runs before any sphere cast.
                if (!BoatNear(feet)) return;
                if (!BoatAhead(feet, want.normalized, cc, __instance.m_StepHeight)) return;

                __state = __instance.m_StepHeight;
                __instance.m_StepHeight = LowStep;
            }
            catch (Exception e)
            {
                if (!faulted) { faulted = true; Log.Warning("[Boats] walk-in step: " + e.Message); }
            }
        }

        /// <summary>
        /// A finalizer runs even when FixedMove throws, so the lowered step height is never left in
        /// place.
        /// </summary>
        static void Finalizer(vp_FPController __instance, float __state)
        {
            if (__state >= 0f) __instance.m_StepHeight = __state;
        }

        static bool BoatNear(Vector3 _feet)
        {
            var boats = EntityVBoat.Loaded;
            if (boats.Count == 0) return false;
            // Origin.position is added to the transform position so it can be compared with each
            // boat's entity position.
            Vector3 abs = _feet + Origin.position;
            for (int i = boats.Count - 1; i >= 0; i--)
            {
                var b = boats[i];
                if (b == null) continue;
                // Half the hull length plus 3, or 18 when the boat has no Spec. For Length 3 the
                // reach is 4.5, compared squared as 20.25.
                float reach = (b.Spec != null ? b.Spec.Length * 0.5f : 15f) + 3f;
                if ((b.position - abs).sqrMagnitude < reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Casts small spheres along the walking direction at three heights, from above the
        /// controller's height up through the step height, and reports whether any of them
        /// meets a boat.
        /// </summary>
        public static bool BoatAhead(Vector3 _feet, Vector3 _dir, CharacterController _cc, float _step)
        {
            float stand = _cc.height + _cc.skinWidth;
            float reach = _cc.radius * 2f + 0.5f;
            // The casts start one radius behind the feet and run 2r + 0.5 forward: with radius 0.3
            // they sweep from 0.3 behind to 0.8 ahead.
            Vector3 start = _feet - _dir * _cc.radius;
            for (int h = 0; h < 3; h++)
            {
                // For h = 0, 1 and 2 the height is stand + Probe, halfway, then stand + _step.
                // With a step of 0.3 that gives stand + 0.07, + 0.185 and + 0.3.
                float rise = stand + Probe + (_step - Probe) * h / 2f;
                var hitCount = Physics.SphereCastNonAlloc(start + Vector3.up * rise, Probe, _dir, hits, reach, VehicleLayerMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hitCount; i++)
                {
                    if (hits[i].collider == null) continue;
                    // A hit counts only if its collider resolves to a boat entity; other vehicles
                    // on the layer are ignored.
                    if (CollisionCallForward.FindEntity(hits[i].collider.transform) is EntityVBoat) return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Counts the local player as on a ladder (<c>bInElevator</c>) while a nearby boat says
    /// the player's position is on one of its ladders.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), "CalcIfInElevator")]
    public static class Climb
    {
        /// <summary>
        /// Compared squared, as 400, against each boat's position.
        /// </summary>
        const float Reach = 20f;
        static bool faulted;

        static void Postfix(EntityAlive __instance)
        {
            // Nothing to do when the game already set the flag or the entity cannot climb.
            if (__instance.bInElevator || !__instance.bCanClimbLadders) return;
            if (!(__instance is EntityPlayerLocal player)) return;
            try
            {
                Vector3 feet = player.position;
                var boats = EntityVBoat.Loaded;
                // Walking backwards means RemoveAt never skips the next entry.
                for (int i = boats.Count - 1; i >= 0; i--)
                {
                    var b = boats[i];
                    if (b == null) { boats.RemoveAt(i); continue; }            // unloaded without being removed
                    if ((b.position - feet).sqrMagnitude >= Reach * Reach) continue;
                    if (!b.OnLadder(feet)) continue;
                    player.bInElevator = true;
                    return;
                }
            }
            catch (Exception e) { if (!faulted) { faulted = true; Log.Warning("[Boats] ladder: " + e.Message); } }
        }
    }
}
