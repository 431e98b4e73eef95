/*
 * Data and arithmetic for the boat simulation. A BoatSpec is built from prefab text by Parse, or
 * changed one field at a time by Set. Both end in Sanitise, so every value is finite and in range
 * afterwards. Buoyancy turns the hull's depth and vertical speed into an upward acceleration.
 * Drive turns throttle and sprint into oar or propeller thrust, steps the air cushion and gives
 * the rudder's authority. BoatState holds values like the spool, oar phase and cushion, which
 * Drive steps from one tick to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Everything here is plain C# with no Unity reference.
namespace Boats.Core
{
    /// <summary>How a boat is propelled. Rowboat is the default.</summary>
    public enum BoatKind
    {
        /// <summary>Propeller thrust that spools up and down with the throttle.</summary>
        Airboat = 0,
        /// <summary>Oar passes: thrust in surges each pass, nothing while the oars are idle.</summary>
        Rowboat = 1,
    }

    /// <summary>
    /// The hull as the prefab describes it. Every value the prefab gives is read, made finite
    /// and clamped to a playable range; the defaults are the Rowboat's.
    /// </summary>
    public sealed class BoatSpec
    {
        /// <summary>
        /// An untouched instance; Sanitise falls back to its field values when a value is not
        /// finite.
        /// </summary>
        static readonly BoatSpec Defaults = new BoatSpec();

        /// <summary>Which propulsion this hull uses: "airboat" in the prefab's "kind" makes an Airboat, anything else a Rowboat.</summary>
        public BoatKind Kind = BoatKind.Rowboat;

        /// <summary>
        /// FloatPoints places its points from these. Sanitise keeps Beam within 0.3 to 12 and
        /// Length within 0.5 to 30.
        /// </summary>
        public float Beam = 1.2f, Length = 3f;
        /// <summary>
        /// Keel is the height of the float points. Lift divides by Draft and treats it as the depth
        /// where buoyancy equals gravity, so Sanitise keeps it at 0.03 or more. Buoyancy stops
        /// growing at Depth.
        /// </summary>
        public float Keel = -0.35f, Draft = 0.15f, Depth = 0.45f;
        /// <summary>Damping multiplier for the hull's bounce in the water.</summary>
        public float Damp = 0.85f;
        /// <summary>
        /// Read from the "com" line and only made finite; no range is applied.
        /// </summary>
        public float ComHeight = 0.25f, ComAhead = 0f;

        /// <summary>Thrust forward, astern and sprinting.</summary>
        public float ThrustFwd = 2f, ThrustBack = 1f, ThrustTurbo = 3f;
        /// <summary>Seconds for the propeller to spool all the way up, and all the way back down.</summary>
        public float SpoolUp = 1.4f, SpoolDown = 1f;
        /// <summary>Oars only: passes per second, passes per second sprinting, and the share of the thrust that comes in surges.</summary>
        public float StrokeRate = 0.55f, StrokeRateTurbo = 0.8f, Surge = 0.5f;
        /// <summary>
        /// Read from "stamina" and only made finite; 0 by default.
        /// </summary>
        public float Stamina;
        /// <summary>
        /// TurnFromSpeed feeds Authority on an Airboat; neither value is clamped.
        /// </summary>
        public float Turn = 1.2f, TurnFromSpeed = 0.5f;
        /// <summary>
        /// Held at 0.1 or more by Sanitise.
        /// </summary>
        public float SteerRate = 2.5f;
        public float Lean = 0f;
        /// <summary>Drag along the hull, across it, and on the yaw rate.</summary>
        public float DragAlong = 0.4f, DragAcross = 2.5f, DragYaw = 1.6f;
        /// <summary>
        /// Only made finite, with no range.
        /// </summary>
        public float Brake = 1.5f;
        /// <summary>
        /// Land is kept within 0 to 1 and LandDrag within 0 to 20.
        /// </summary>
        public float Land = 0f, LandDrag = 2f;
        /// <summary>
        /// Kept within 0 to 0.6.
        /// </summary>
        public float Plane;
        /// <summary>Hover skirt height, and how far the hull dips below it; 0 is no skirt.</summary>
        public float Skirt = 0f, SkirtDip = 0.05f;
        /// <summary>Seconds for the air cushion to rise, and to settle.</summary>
        public float CushionUp = 1.2f, CushionDown = 2.5f;

        /// <summary>
        /// Empty rather than null by default; Parse replaces it with the result of Spots.Parse.
        /// </summary>
        public Spot[] Spots = new Spot[0];
        /// <summary>The spot lines that could not be read.</summary>
        public List<string> BadSpots = new List<string>();

        /// <summary>Top speed forward, where thrust and drag along the hull balance.</summary>
        public float TopSpeed      { get { return ThrustFwd  / Math.Max(0.01f, DragAlong); } }
        /// <summary>Top speed forward while sprinting.</summary>
        public float TopSpeedTurbo { get { return ThrustTurbo / Math.Max(0.01f, DragAlong); } }

        /// <summary>
        /// Six points at keel height, one on each side at both ends and at the middle, each as {x,
        /// y, z}. A new array is built on each call. With Beam 1.2, Length 3 and Keel -0.35 the
        /// points are at x ±0.6, y -0.35, and z -1.5, 0 or 1.5.
        /// </summary>
        public float[][] FloatPoints()
        {
            float half = Beam * 0.5f, hl = Length * 0.5f;
            return new[]
            {
                new[] { -half, Keel, -hl }, new[] { half, Keel, -hl },
                new[] { -half, Keel, 0f }, new[] { half, Keel, 0f },
                new[] { -half, Keel, hl }, new[] { half, Keel, hl },
            };
        }

        /// <summary>Reads the prefab's lines, each split on commas, and sanitises the result.</summary>
        public static BoatSpec Parse(Func<string, string> get)
        {
            // Starts from a default spec. Each Read overwrites only the values it can parse, so a
            // missing line, a null or empty line from get, or a bad part keeps the default.
            var s = new BoatSpec();
            string kind = get("kind");
            // Only "airboat", in any letter case and with spaces trimmed, selects Airboat; any
            // other non-empty text sets Rowboat.
            if (!string.IsNullOrEmpty(kind))
                s.Kind = kind.Trim().ToLowerInvariant() == "airboat" ? BoatKind.Airboat : BoatKind.Rowboat;
            Read(get("footprint"), ref s.Beam, ref s.Length);
            Read(get("keel_draft_depth"), ref s.Keel, ref s.Draft, ref s.Depth);
            Read(get("damping"), ref s.Damp);
            Read(get("com"), ref s.ComHeight, ref s.ComAhead);
            Read(get("thrust"), ref s.ThrustFwd, ref s.ThrustBack, ref s.ThrustTurbo);
            Read(get("spool"), ref s.SpoolUp, ref s.SpoolDown);
            Read(get("stroke"), ref s.StrokeRate, ref s.StrokeRateTurbo, ref s.Surge);
            Read(get("stamina"), ref s.Stamina);
            Read(get("turn"), ref s.Turn, ref s.TurnFromSpeed);
            Read(get("steerRate"), ref s.SteerRate);
            Read(get("lean"), ref s.Lean);
            Read(get("drag"), ref s.DragAlong, ref s.DragAcross, ref s.DragYaw);
            Read(get("brake"), ref s.Brake);
            Read(get("land"), ref s.Land, ref s.LandDrag);
            Read(get("plane"), ref s.Plane);
            Read(get("skirt"), ref s.Skirt, ref s.SkirtDip);
            Read(get("cushion"), ref s.CushionUp, ref s.CushionDown);
            s.Spots = Core.Spots.Parse(get("spots"), s.BadSpots);
            // Sanitise runs last so that dependent limits, such as Depth on Draft, see the final
            // values.
            s.Sanitise();
            return s;
        }

        /// <summary>Replaces any value that is not finite with its default, then clamps the values to a playable range.</summary>
        public void Sanitise()
        {
            // Works in two passes. First, values that are not finite go back to the defaults, so
            // the clamps never see NaN. Keel, ComHeight, ComAhead, the three thrusts, Stamina,
            // Turn, TurnFromSpeed, Lean and Brake are only made finite and are never clamped.
            var d = Defaults;
            Beam = Finite(Beam, d.Beam); Length = Finite(Length, d.Length);
            Keel = Finite(Keel, d.Keel); Draft = Finite(Draft, d.Draft); Depth = Finite(Depth, d.Depth);
            Damp = Finite(Damp, d.Damp);
            ComHeight = Finite(ComHeight, d.ComHeight); ComAhead = Finite(ComAhead, d.ComAhead);
            ThrustFwd = Finite(ThrustFwd, d.ThrustFwd); ThrustBack = Finite(ThrustBack, d.ThrustBack); ThrustTurbo = Finite(ThrustTurbo, d.ThrustTurbo);
            SpoolUp = Finite(SpoolUp, d.SpoolUp); SpoolDown = Finite(SpoolDown, d.SpoolDown);
            StrokeRate = Finite(StrokeRate, d.StrokeRate); StrokeRateTurbo = Finite(StrokeRateTurbo, d.StrokeRateTurbo); Surge = Finite(Surge, d.Surge);
            Stamina = Finite(Stamina, d.Stamina);
            Turn = Finite(Turn, d.Turn); TurnFromSpeed = Finite(TurnFromSpeed, d.TurnFromSpeed); SteerRate = Finite(SteerRate, d.SteerRate);
            Lean = Finite(Lean, d.Lean);
            DragAlong = Finite(DragAlong, d.DragAlong); DragAcross = Finite(DragAcross, d.DragAcross); DragYaw = Finite(DragYaw, d.DragYaw); Brake = Finite(Brake, d.Brake);
            Land = Finite(Land, d.Land); LandDrag = Finite(LandDrag, d.LandDrag);
            Plane = Finite(Plane, d.Plane);
            Skirt = Finite(Skirt, d.Skirt); SkirtDip = Finite(SkirtDip, d.SkirtDip);
            CushionUp = Finite(CushionUp, d.CushionUp); CushionDown = Finite(CushionDown, d.CushionDown);
            Beam = Clamp(Beam, 0.3f, 12f);
            Length = Clamp(Length, 0.5f, 30f);
            Draft = Clamp(Draft, 0.03f, 2f);
            // Depth follows the clamped Draft: a Draft of 0.4 with Depth 0.45 gives a Depth of
            // 0.6.
            Depth = Math.Max(Depth, Draft * 1.5f);
            Damp = Clamp(Damp, 0.05f, 2f);
            // These 0.05 floors, and the ones on the cushion times, keep Drive's dt divided by
            // these times finite.
            SpoolUp = Math.Max(0.05f, SpoolUp); SpoolDown = Math.Max(0.05f, SpoolDown);
            StrokeRate = Clamp(StrokeRate, 0.1f, 3f); StrokeRateTurbo = Clamp(StrokeRateTurbo, 0.1f, 3f); Surge = Clamp(Surge, 0f, 1f);
            // DragAlong has a floor of 0.01, while the cross and yaw drags may be 0.
            DragAlong = Clamp(DragAlong, 0.01f, 20f); DragAcross = Clamp(DragAcross, 0f, 20f); DragYaw = Clamp(DragYaw, 0f, 20f);
            SteerRate = Math.Max(0.1f, SteerRate);
            Land = Clamp(Land, 0f, 1f); LandDrag = Clamp(LandDrag, 0f, 20f);
            Plane = Clamp(Plane, 0f, 0.6f);
            // SkirtDip is bounded by the already clamped Skirt. Without a skirt it is forced to 0,
            // and with one CushionDrop is never less than Draft.
            Skirt = Clamp(Skirt, 0f, 2f); SkirtDip = Clamp(SkirtDip, 0f, Math.Max(0f, Skirt));
            CushionUp = Math.Max(0.05f, CushionUp); CushionDown = Math.Max(0.05f, CushionDown);
        }

        /// <summary>Whether the hull has a hover skirt.</summary>
        public bool Hovers { get { return Skirt > 0f; } }
        /// <summary>How far a skirted hull drops when its cushion is down; 0 without a skirt.</summary>
        public float CushionDrop { get { return Skirt > 0f ? Skirt + Draft - SkirtDip : 0f; } }

        /// <summary>Sets one field of the spec by its prefab name (with ".n" for the n-th value of a line), then sanitises. False for a name it does not know or a value that is not finite.</summary>
        public bool Set(string name, float value)
        {
            // A value that is not finite is refused before anything changes. name must not be
            // null, since it is lowercased.
            if (!BoatSpec.IsFinite(value)) return false;
            // Names match in any letter case. Lines with several values need the ".n" suffix,
            // single-value lines take none, and skirt accepts both forms.
            switch (name.ToLowerInvariant())
            {
                case "footprint.0": Beam = value; break;
                case "footprint.1": Length = value; break;
                case "keel_draft_depth.0": Keel = value; break;
                case "keel_draft_depth.1": Draft = value; break;
                case "keel_draft_depth.2": Depth = value; break;
                case "damping": Damp = value; break;
                case "com.0": ComHeight = value; break;
                case "com.1": ComAhead = value; break;
                case "thrust.0": ThrustFwd = value; break;
                case "thrust.1": ThrustBack = value; break;
                case "thrust.2": ThrustTurbo = value; break;
                case "spool.0": SpoolUp = value; break;
                case "spool.1": SpoolDown = value; break;
                case "stroke.0": StrokeRate = value; break;
                case "stroke.1": StrokeRateTurbo = value; break;
                case "stroke.2": Surge = value; break;
                case "stamina": Stamina = value; break;
                case "turn.0": Turn = value; break;
                case "turn.1": TurnFromSpeed = value; break;
                case "steerrate": SteerRate = value; break;
                case "lean": Lean = value; break;
                case "drag.0": DragAlong = value; break;
                case "drag.1": DragAcross = value; break;
                case "drag.2": DragYaw = value; break;
                case "brake": Brake = value; break;
                case "land.0": Land = value; break;
                case "land.1": LandDrag = value; break;
                case "plane": Plane = value; break;
                case "skirt.0":
                case "skirt": Skirt = value; break;
                case "skirt.1": SkirtDip = value; break;
                case "cushion.0": CushionUp = value; break;
                case "cushion.1": CushionDown = value; break;
                default: return false;
            }
            // The new value passes through Sanitise, so it may be clamped and still return true:
            // setting drag.0 to 0 leaves DragAlong at 0.01.
            Sanitise();
            return true;
        }

        public override string ToString()
        {
            // Formatted with the invariant culture, so the decimal point is always a dot.
            string skirt = Skirt > 0f ? string.Format(CultureInfo.InvariantCulture, ", skirt {0:0.##}/{1:0.##}", Skirt, SkirtDip) : "";
            string sp = Spots.Length != 0 ? ", " + Spots.Length + " spots" : "";
            string bad = BadSpots.Count > 0 ? " (" + BadSpots.Count + " unreadable: " + string.Join("; ", BadSpots.ToArray()) + ")" : "";
            // The skirt, the spot count and any unreadable spot lines are joined into argument 21
            // and appear only when present.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}: footprint {1:0.##}x{2:0.##}, keel {3:0.##}, draft {4:0.##}, depth {5:0.##}, damping {6:0.##}, thrust {7:0.##}/{8:0.##}/{9:0.##}, drag {10:0.##}/{11:0.##}/{12:0.##}, turn {13:0.##}/{14:0.##}, land {15:0.##}/{16:0.##}, plane {17:0.##}, lean {18:0.##}{21} (top speed {19:0.#} m/s, {20:0.#} sprinting)",
                Kind, Beam, Length, Keel, Draft, Depth, Damp, ThrustFwd, ThrustBack, ThrustTurbo, DragAlong, DragAcross, DragYaw, Turn, TurnFromSpeed, Land, LandDrag, Plane, Lean, TopSpeed, TopSpeedTurbo, skirt + sp + bad);
        }

        static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static float Finite(float v, float dflt) { return IsFinite(v) ? v : dflt; }
        /// <summary>
        /// The one- and two-value overloads pass throwaway locals for the slots they do not use.
        /// </summary>
        static void Read(string text, ref float a) { float b = 0f, c = 0f; Read(text, ref a, ref b, ref c); }
        static void Read(string text, ref float a, ref float b) { float c = 0f; Read(text, ref a, ref b, ref c); }
        static void Read(string text, ref float a, ref float b, ref float c)
        {
            // Splits on commas into at most three values. Parts past the third are ignored, and an
            // unreadable part keeps its old value: "2, x, 3.5" sets a to 2, leaves b and sets c to
            // 3.5.
            if (string.IsNullOrEmpty(text)) return;
            var parts = text.Split(',');
            float v;
            if (parts.Length > 0 && Try(parts[0], out v)) a = v;
            if (parts.Length > 1 && Try(parts[1], out v)) b = v;
            if (parts.Length > 2 && Try(parts[2], out v)) c = v;
        }
        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same on every locale; text that
        /// parses to NaN or infinity is refused.
        /// </summary>
        static bool Try(string s, out float v) { return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && IsFinite(v); }
    }

    /// <summary>
    /// Heave works like a spring whose stiffness makes buoyancy equal gravity at Draft. Damp acts
    /// as a damping ratio against the spring's natural rate, sqrt(G / Draft).
    /// </summary>
    public static class Buoyancy
    {
        /// <summary>Gravity, in metres a second squared.</summary>
        public const float G = 9.81f;
        /// <summary>The vertical acceleration the water gives the hull: buoyancy plus damping, kept between -G and 5G.</summary>
        /// <param name="s">The boat, for its draft and <see cref="BoatSpec.Damp"/>.</param>
        /// <param name="depth">How far under a surface the hull root is, in metres (negative if in the air).</param>
        /// <param name="vy">Its vertical velocity, in metres a second, up being positive.</param>
        public static float Lift(BoatSpec s, float depth, float vy)
        {
            if (depth <= 0f) return 0f; // clear of the water, no force at all
            // Buoyancy grows with depth up to the spec's Depth.
            float under = depth > s.Depth ? s.Depth : depth;
            // At depth equal to Draft this is exactly G and cancels gravity. With Draft 0.15 and
            // Depth 0.45 it caps at 3G, 29.43.
            float up = G * under / s.Draft;
            // Damping against the vertical speed.
            float damp = -2f * s.Damp * (float)Math.Sqrt(G / s.Draft) * vy;
            // Less damping while the hull is less than half its draft under.
            float through = depth / (s.Draft * 0.5f);
            // With Draft 0.15, a depth of 0.05 gives through 0.67, cutting the damping by a third
            // near the surface.
            if (through < 1f) damp *= through;
            // With Draft 0.15 and Damp 0.85 the damping is about 13.75 times the vertical speed:
            // sinking at 1 adds 13.75 upward at full depth.
            float acc = up + damp;
            // The water can pull down no harder than gravity and push up no more than 49.05.
            if (acc < -G) acc = -G;
            if (acc > G * 5f) acc = G * 5f;
            return acc;
        }
    }

    public static class Drive
    {
        public const float TwoPi = 2f * (float)Math.PI;

        /// <summary>
        /// Moves v towards target by step without overshooting, with step taken as non-negative.
        /// Approach(0.9, 1, 0.2) is 1, and a v already equal to target stays there.
        /// </summary>
        public static float Approach(float v, float target, float step)
        {
            if (v < target) { v += step; return v > target ? target : v; }
            v -= step; return v < target ? target : v;
        }

        /// <summary>Moves the air cushion towards up (1) or down (0); always 0 on a hull without a skirt.</summary>
        public static float Cushion(BoatSpec s, float cushion, bool on, float dt)
        {
            // A hull without a skirt always reports 0, whatever the cushion held before.
            if (s.Skirt <= 0f) return 0f;
            // Full travel takes CushionUp seconds rising and CushionDown settling: with CushionUp
            // 1.2 and dt 0.02, each tick adds about 0.0167.
            return Approach(cushion, on ? 1f : 0f, dt / (on ? s.CushionUp : s.CushionDown));
        }

        /// <summary>The Airboat's propeller thrust for this tick, stepping its spool towards the throttle and then spending it.</summary>
        public static float Airboat(BoatSpec s, ref float spool, float throttle, bool turbo, bool engineRunning, float dt)
        {
            // With the engine off, the spool winds down to 0 whatever the throttle.
            float want = engineRunning ? throttle : 0f;
            // Growing in the same direction, or from 0, uses SpoolUp. Easing off or reversing uses
            // SpoolDown until the spool crosses 0. For example, from 0.5 towards -1 it falls at
            // the down rate, then winds up once negative.
            bool winding = Math.Abs(want) > Math.Abs(spool) && want * spool >= 0f;
            // With SpoolUp 1.4 and dt 0.1 the spool moves about 0.071 per tick, reaching full in
            // 1.4 seconds.
            spool = Approach(spool, want, dt / (winding ? s.SpoolUp : s.SpoolDown));
            if (spool >= 0f) return spool * (turbo ? s.ThrustTurbo : s.ThrustFwd);
            // A negative spool times ThrustBack gives negative thrust; sprinting has no effect
            // astern.
            return spool * s.ThrustBack;
        }

        /// <summary>The Rowboat's thrust for this tick. With no throttle, a pass already begun runs on to its end and then stops.</summary>
        public static float Row(BoatSpec s, ref float phase, float throttle, bool turbo, float dt)
        {
            // Wraps a finished pass back into the range 0 to 2π before advancing.
            if (phase >= TwoPi) phase -= TwoPi;
            float rate = turbo ? s.StrokeRateTurbo : s.StrokeRate;
            // Only a throttle of exactly 0 counts as idle.
            if (throttle == 0f)
            {
                // A pass already under way keeps moving, without thrust, until it reaches 2π and
                // rests at 0. A phase of 0 stays put, so idle oars stay idle.
                if (phase > 0f)
                {
                    phase += TwoPi * rate * dt;
                    if (phase >= TwoPi) phase = 0f;
                }
                return 0f;
            }
            // At StrokeRate 0.55 a pass takes about 1.82 seconds.
            phase += TwoPi * rate * dt;
            float pull = (float)Math.Sin(phase);
            // Only the first half of each pass pulls; negative sine is cut to 0.
            if (pull < 0f) pull = 0f;
            float peak = throttle > 0f ? (turbo ? s.ThrustTurbo : s.ThrustFwd) : -s.ThrustBack;
            // Averaged over a pass, max(0, sin) is 1/π, so the bracket averages 1 and Surge only
            // shapes the pulse. With ThrustFwd 2, Surge 0.5 and full throttle, thrust peaks near
            // 4.14 and is 1 through the return half.
            return peak * Math.Abs(throttle) * (1f - s.Surge + s.Surge * (float)Math.PI * pull);
        }

        /// <summary>How much of the rudder there is at this moment: always full on a rowboat.</summary>
        public static float Authority(BoatSpec s, float spool, float speedFraction)
        {
            // A rowboat ignores both spool and speed.
            if (s.Kind == BoatKind.Rowboat) return 1f;
            // On an airboat the spool and the speed share add up. Spool 0.2, TurnFromSpeed 0.5 and
            // speedFraction 0.6 give 0.5. The sum is kept within -1 to 1, so a reversing spool can
            // make it negative.
            float authority = spool + s.TurnFromSpeed * speedFraction;
            return authority < -1f ? -1f : (authority > 1f ? 1f : authority);
        }
    }

    /// <summary>The per-vehicle state the simulation keeps between ticks.</summary>
    public sealed class BoatState
    {
        /// <summary>The propeller spool, from -1 astern to 1 ahead.</summary>
        public float Spool;

        public float Rudder;

        /// <summary>Where in the current oar pass the stroke is, in radians.</summary>
        public float RowPhase;

        /// <summary>How far up its air cushion the boat is, from 0 to 1.</summary>
        public float Cushion;
    }
}
