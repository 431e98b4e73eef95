// Jobs 10 to 14: a boat in the water, stepped by the stand-in's loop; then the rules under them:
// BoatSpec, Buoyancy, Drive, Helm and WaterSurface.
using System;
using System.Collections.Generic;
using Boats;
using Boats.Core;
using UnityEngine;
using Xunit;

/// <summary>
/// Steps boats on the lake from Host.NewWorld with world.Run, and checks forces, accelerations and
/// the state each boat exposes after a set time. Then it calls BoatSpec, Buoyancy, Drive, Helm and
/// WaterSurface directly with chosen inputs. Expected values are written out as the arithmetic that
/// yields them, so each rate or factor the code uses can be read from the assertion. The world
/// tests read vehicleRB's Force, Acceleration, AngularAcceleration and velocity, and the boat's
/// Afloat, Cushion, Spool, Rudder and RowPhase.
/// </summary>
public class WaterTests
{
    [Fact]
    public void FloatsWithItsWeightBorneAtItsDraft()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsRowboat");
        // With mass 120 and the boat sitting exactly at its draft, the upward force must equal 120
        // × G: the weight is fully borne.
        boat.vehicleRB.mass = 120f;
        world.Run(0.02f);
        Assert.Equal(120f * Buoyancy.G, boat.vehicleRB.Force.y, 1);
        Assert.Equal(1f, boat.Afloat);
        Assert.Equal(Host.Surface, boat.SurfaceY, 4);
        // Raised 5 m, the boat is clear of the water: no force, Afloat 0, and SurfaceY NaN because
        // no surface is found.
        boat.position += new Vector3(0f, 5f, 0f);
        world.Run(0.02f);
        Assert.Equal(Vector3.zero, boat.vehicleRB.Force);
        Assert.Equal(0f, boat.Afloat);
        Assert.True(float.IsNaN(boat.SurfaceY));
    }

    [Fact]
    public void CushionRisesWithTheEngineAndTheGroundBearsIt()
    {
        World world = Host.NewWorld();
        // The collider is 9 m wide around x 15.5 and 3 m tall around y 1.5, so it covers x 11 to
        // 20 up to y 3, matching the solid bank in the world.
        var bank = new GameObject("bank") { layer = 16 };
        bank.transform.position = new Vector3(15.5f, 1.5f, 0f);
        bank.AddComponent<BoxCollider>().size = new Vector3(9f, 3f, 40f);
        EntityVBoat boat = Host.Boat("vehicleBoatsAirboat");
        Host.Type("boats set skirt 0.3");
        // The boat is placed with its keel resting on the bank top at y 3, out of the water.
        boat.position = new Vector3(15f, 3f - boat.Spec.Keel, 0f);
        // With the engine off, no cushion builds.
        world.Run(0.5f);
        Assert.Equal(0f, boat.Cushion);
        Host.Drive(boat);
        world.Run(0.5f);
        // After 0.5 s of driving the cushion is expected at 0.5 / 1.2 ≈ 0.42, the same rate as in
        // Drive.Cushion below. The boat then counts as fully afloat and over ground, with an
        // upward force.
        Assert.Equal(0.5f / 1.2f, boat.Cushion, 2);
        Assert.Equal(1f, boat.Afloat);
        Assert.Equal(1f, boat.OverGround);
        Assert.True(boat.vehicleRB.Force.y > 0f);
    }

    [Fact]
    public void AirboatSpoolsUpThrustsAlongTheHullAndTurns()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsAirboat");
        // The hull is yawed 90 degrees, so its forward is world +x, and thrust must appear on x
        // and not on z.
        boat.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Host.Drive(boat);
        boat.movementInput.moveForward = 1f;
        boat.movementInput.moveStrafe = 1f;
        world.Run(0.7f);
        // After 0.7 s spool is 0.5, so the push is 0.5 × 6 = 3 along x. The yaw acceleration at
        // full rudder is 1.5 × 0.5 = 0.75, scaled by the spool.
        Assert.Equal(0.5f, boat.Spool, 3);
        Assert.Equal(boat.Spool, boat.vehicle.CurrentMotorTorquePercent);
        Assert.Equal(0.5f * 6f, boat.vehicleRB.Acceleration.x, 3);
        Assert.Equal(0f, boat.vehicleRB.Acceleration.z, 3);
        Assert.Equal(1f, boat.Rudder);
        Assert.Equal(1.5f * 0.5f, boat.vehicleRB.AngularAcceleration.y, 3);
    }

    [Fact]
    public void RowboatRowsInPullsSpendsStaminaAndBarsTurboWhenSpent()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsRowboat");
        EntityPlayerLocal rower = Host.Drive(boat);
        boat.movementInput.moveForward = 1f;
        boat.movementInput.running = true;
        world.Run(0.2f);
        // The row phase grows 2π per stroke at 0.8 strokes a second: 2π × 0.8 × 0.2 ≈ 1.005 rad
        // after 0.2 s.
        Assert.Equal(2f * Mathf.PI * 0.8f * 0.2f, boat.RowPhase, 3);
        // The pull is 3 × (0.5 + 0.5π sin phase). The 3 matches the third thrust number, the one
        // used while running.
        Assert.Equal(3f * (0.5f + 0.5f * Mathf.PI * Mathf.Sin(boat.RowPhase)), boat.vehicleRB.Acceleration.z, 3);
        // Rowing while running costs 10 stamina a second: 100 - 2 = 98 after 0.2 s.
        Assert.Equal(100f - 10f * 0.2f, rower.Stamina, 3);
        Assert.Equal(EntityAlive.MovementTagRunning, rower.CurrentMovementTag);
        // Stamina of 0.5 runs out within one frame. Even with stamina restored to 50, turbo stays
        // barred 1.9 s later and is free again about 2.1 s after running out.
        rower.Stamina = 0.5f;
        world.Run(0.02f);
        rower.Stamina = 50f;
        world.Run(1.9f);
        Assert.False(boat.vehicle.CanTurbo);
        Assert.Equal(EntityAlive.MovementTagIdle, rower.CurrentMovementTag);
        world.Run(0.2f);
        Assert.True(boat.vehicle.CanTurbo);
    }

    [Fact]
    public void BrakeAddsDragAndTheHelmTurnsTowardTheView()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsRowboat");
        Host.Drive(boat);
        boat.vehicleRB.velocity = new Vector3(0f, 0f, 2f);
        world.Run(0.02f);
        // At 2 m/s the along-hull drag of 0.4 gives -0.8; holding jump adds a brake of 1.5, giving
        // -3.8 and brakeTorque 1.
        Assert.Equal(-2f * 0.4f, boat.vehicleRB.Acceleration.z, 3);
        boat.movementInput.jump = true;
        world.Run(0.02f);
        Assert.Equal(-2f * (0.4f + 1.5f), boat.vehicleRB.Acceleration.z, 3);
        Assert.Equal(1f, boat.brakeTorque);
        // With the camera facing right of the bow and turning toward the look on, the rudder is
        // expected halfway, at 0.5, after 0.2 s.
        boat.isTurnTowardsLook = true;
        Host.Player.vp_FPCamera.Forward = Vector3.right;
        world.Run(0.2f);
        Assert.Equal(0.5f, boat.Rudder, 3);
    }

    [Fact]
    public void UnmannedCapsizedBoatIsSetUprightAfterASecondAndAHalf()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsRowboat");
        // Euler(180, 30, 0) turns forward to (-0.5, 0, -0.87). The righted boat keeps that
        // heading, so forward x stays at -0.5.
        boat.transform.rotation = Quaternion.Euler(180f, 30f, 0f);
        boat.vehicleRB.velocity = new Vector3(1f, 2f, 3f);
        // Still upside down at 1.4 s; by 1.6 s it must be upright, stopped, back at its rest
        // height, with a log line naming it.
        world.Run(1.4f);
        Assert.True(boat.transform.up.y < 0f);
        world.Run(0.2f);
        Assert.Equal(1f, boat.transform.up.y, 4);
        Assert.Equal(-0.5f, (boat.transform.rotation * Vector3.forward).x, 3);
        Assert.Equal(Vector3.zero, boat.vehicleRB.velocity);
        Assert.Equal(Host.Surface - boat.Spec.Keel - boat.Spec.Draft, boat.position.y, 4);
        Assert.Contains(Log.Lines, l => l.StartsWith("INF [Boats] vehicleBoatsRowboat #" + boat.entityId + " was upside down: turned back up at "));
    }

    [Fact]
    public void FramesListTheBoatWakeItLightItsLampsAndOrderItsMask()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsRowboat");
        // The boat is asleep and tilted 90 degrees on z. At 0.9 s it is already listed in Loaded
        // but still asleep; by 1.1 s it is awake.
        boat.RBActive = false;
        boat.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
        world.Run(0.9f);
        Assert.Contains(boat, EntityVBoat.Loaded);
        Assert.False(boat.RBActive);
        world.Run(0.2f);
        Assert.True(boat.RBActive);
        Transform lamps = boat.transform.Find("Lamps");
        // The lamps stay off until a driver boards and are on 0.3 s after.
        Assert.False(lamps.gameObject.activeSelf);
        Host.Drive(boat);
        world.Run(0.3f);
        Assert.True(lamps.gameObject.activeSelf);
        // The hull mask must draw at 2999, one before the water material's render queue of 3000
        // set in Host.
        Assert.Equal(2999, boat.transform.Find("WaterMask").GetComponent<Renderer>().sharedMaterial.renderQueue);
        // Removing the boat from the world must drop it from Loaded.
        world.RemoveEntity(boat);
        Assert.DoesNotContain(boat, EntityVBoat.Loaded);
    }

    [Fact]
    public void SpecParseKeepsWhatItCannotReadAndSanitises()
    {
        // Kind is read regardless of case and spaces. An unreadable thrust number keeps its
        // default, and NaN drag keeps the along default of 0.4, while 30 across is expected back
        // as 20. The empty spot entry is skipped, and the bogus and negative-seat entries are kept
        // word for word in BadSpots and reported by ToString.
        var lines = new Dictionary<string, string>
        {
            ["kind"] = " AirBoat ", ["thrust"] = "2, x, 3.5", ["keel_draft_depth"] = "-0.5, 0.4, 0.45", ["drag"] = "NaN, 30",
            ["spots"] = "sit 1: 0,0,0, 1,1,1; ; bogus: 1; sit -1: 0,0,0, 1,1,1"
        };
        BoatSpec s = BoatSpec.Parse(k => lines.TryGetValue(k, out string v) ? v : null);
        Assert.Equal(BoatKind.Airboat, s.Kind);
        Assert.Equal((2f, 1f, 3.5f), (s.ThrustFwd, s.ThrustBack, s.ThrustTurbo));
        Assert.Equal(0.6f, s.Depth, 5);
        Assert.Equal((0.4f, 20f), (s.DragAlong, s.DragAcross));
        Assert.Single(s.Spots);
        Assert.Equal(new[] { "bogus: 1", "sit -1: 0,0,0, 1,1,1" }, s.BadSpots);
        Assert.Contains(", 1 spots (2 unreadable: bogus: 1; sit -1: 0,0,0, 1,1,1) (top speed 5 m/s, 8.8 sprinting)", s.ToString());
    }

    [Fact]
    public void SpecSetTakesPrefabNamesAndClamps()
    {
        var s = new BoatSpec();
        // Value names ignore case, and drag.0 at 0 is raised to 0.01.
        Assert.True(s.Set("DRAG.0", 0f));
        Assert.Equal(0.01f, s.DragAlong);
        Assert.True(s.Set("skirt", 0.5f));
        // skirt.1 set to 9 is accepted, but SkirtDip reads 0.5 and the skirt prints as 0.5/0.5.
        Assert.True(s.Set("skirt.1", 9f));
        Assert.Equal(0.5f, s.SkirtDip);
        Assert.Contains(", skirt 0.5/0.5 (", s.ToString());
        // A name with several numbers needs its index, and an infinite value is refused; either
        // way ThrustFwd keeps 2.
        Assert.False(s.Set("thrust", 1f));
        Assert.False(s.Set("thrust.0", float.PositiveInfinity));
        Assert.Equal(2f, s.ThrustFwd);
    }

    [Fact]
    public void LiftBalancesAtTheDraftAndIsBounded()
    {
        var s = new BoatSpec();
        // Damping term 2 × Damp × √(G / Draft), used in the expected lift at shallow depth.
        float damping = 2f * s.Damp * (float)Math.Sqrt(Buoyancy.G / s.Draft);
        // No lift out of the water; G at the draft when still; 3 × G at depth 1.
        Assert.Equal(0f, Buoyancy.Lift(s, 0f, -5f));
        Assert.Equal(Buoyancy.G, Buoyancy.Lift(s, s.Draft, 0f), 4);
        Assert.Equal(3f * Buoyancy.G, Buoyancy.Lift(s, 1f, 0f), 3);
        // The test expects lift capped at 5 × G even when sinking fast, and at -G when rising fast
        // at the draft.
        Assert.Equal(5f * Buoyancy.G, Buoyancy.Lift(s, 0.45f, -10f));
        Assert.Equal(-Buoyancy.G, Buoyancy.Lift(s, s.Draft, 10f));
        Assert.Equal(Buoyancy.G / 3f - damping * 2f / 3f, Buoyancy.Lift(s, 0.05f, 1f), 3);
    }

    [Fact]
    public void ApproachAndCushionStepWithoutOvershoot()
    {
        // Approach moves toward the target by at most the step, never past it: 0.9 toward 1 by 0.2
        // stops at 1, and 1 toward 0 by 0.5 gives 0.5.
        Assert.Equal(1f, Drive.Approach(0.9f, 1f, 0.2f));
        Assert.Equal(0.5f, Drive.Approach(1f, 0f, 0.5f));
        var s = new BoatSpec();
        // With no skirt set there is no cushion.
        Assert.Equal(0f, Drive.Cushion(s, 0.7f, true, 1f));
        s.Set("skirt", 0.3f);
        // With skirt 0.3, the cushion rises 0.6 / 1.2 = 0.5 in 0.6 s with the engine on, and falls
        // 0.2 in 0.5 s with it off.
        Assert.Equal(0.5f, Drive.Cushion(s, 0f, true, 0.6f), 4);
        Assert.Equal(0.3f, Drive.Cushion(s, 0.5f, false, 0.5f), 4);
    }

    [Fact]
    public void AirboatSpoolWindsUpAndDownAtItsOwnRates()
    {
        var s = new BoatSpec { Kind = BoatKind.Airboat };
        float spool = 0f;
        // Spool winds up 1/1.4 per second, so 0.7 s gives 0.5 and a push of 0.5 × 3. Reverse
        // throttle then winds it down 1 per second, to 0.3, still pushing forward.
        Assert.Equal(0.5f * 3f, Drive.Airboat(s, ref spool, 1f, true, true, 0.7f), 4);
        Assert.Equal(0.3f * 3f, Drive.Airboat(s, ref spool, -1f, true, true, 0.2f), 4);
        spool = 0.5f;
        // Engine off, spool 0.5 drops to 0.3 in 0.2 s, the same wind-down rate.
        Drive.Airboat(s, ref spool, 1f, false, false, 0.2f);
        Assert.Equal(0.3f, spool, 4);
        spool = -0.5f;
        // Already in reverse at -0.5, spool grows by 0.2 / 1.4 and is scaled by back thrust 1.
        Assert.Equal(-(0.5f + 0.2f / 1.4f) * 1f, Drive.Airboat(s, ref spool, -1f, true, true, 0.2f), 4);
    }

    [Fact]
    public void RowThrustComesInPullsAndAnIdlePassRunsOutToRest()
    {
        var s = new BoatSpec();
        float phase = 0f;
        // With no throttle at rest, the phase stays at 0 and there is no pull.
        Assert.Equal(0f, Drive.Row(s, ref phase, 0f, false, 0.1f));
        Assert.Equal(0f, phase);
        // 0.25 / 0.55 s is a quarter stroke at 0.55 strokes a second, putting the phase at π/2: 2
        // × (0.5 + 0.5π).
        Assert.Equal(2f * (0.5f + 0.5f * Mathf.PI), Drive.Row(s, ref phase, 1f, false, 0.25f / 0.55f), 3);
        Assert.Equal(-1f * 0.5f, Drive.Row(s, ref phase, -1f, false, 0.5f / 0.55f), 3);
        // An idle pass keeps running the stroke without pulling, past 1.5π here, and stops at
        // rest, 0, after 1 s.
        Assert.Equal(0f, Drive.Row(s, ref phase, 0f, false, 0.1f));
        Assert.True(phase > Mathf.PI * 1.5f);
        Assert.Equal(0f, Drive.Row(s, ref phase, 0f, false, 1f));
        Assert.Equal(0f, phase);
    }

    [Fact]
    public void AuthorityIsFullOnARowboatAndFromSpoolAndSpeedOnAnAirboat()
    {
        var s = new BoatSpec();
        // A rowboat has full authority whatever its spool and speed; an airboat's comes from spool
        // and speed, 0.5 for 0.2 and 0.6.
        Assert.Equal(1f, Drive.Authority(s, -1f, 0f));
        s.Kind = BoatKind.Airboat;
        Assert.Equal(0.5f, Drive.Authority(s, 0.2f, 0.6f), 4);
        Assert.Equal(-1f, Drive.Authority(s, -1f, -1f));
    }

    [Fact]
    public void HelmIgnoresAnEmptyHelmAndCutsDriveOnLand()
    {
        var s = new BoatSpec { Kind = BoatKind.Airboat };
        var st = new BoatState();
        var input = new BoatInput { Throttle = 1f, Steer = 1f, Brake = true, EngineRunning = true };
        // Unmanned, throttle, steer and brake are ignored: only along-drag remains, -2 × 0.4, and
        // rudder and spool stay 0.
        BoatPush p = Helm.Step(s, st, input, 1f, 0f, 2f, 0f, 0.1f);
        Assert.Equal(-2f * 0.4f, p.Z, 4);
        Assert.Equal((0f, 0f), (st.Rudder, st.Spool));
        input.Manned = true;
        // Manned with the first number 0, the push is -2 and there is no yaw, but the spool still
        // winds up.
        p = Helm.Step(s, st, input, 0f, 0f, 1f, 0f, 0.1f);
        Assert.Equal(-2f, p.Z, 4);
        Assert.Equal(0f, p.Yaw);
        Assert.True(st.Spool > 0f);
    }

    [Fact]
    public void TowardFlipsAViewBehindWhenReversingAndMirrorsANegativeAuthority()
    {
        // A view 150 degrees away while reversing flips to full opposite rudder. The same view
        // going forward gives 1, and a negative authority mirrors the turn.
        Assert.Equal(-1f, Helm.Toward(150f, 30f, -1f, 1f, 0f), 4);
        Assert.Equal(1f, Helm.Toward(150f, 30f, 1f, 1f, 0f), 4);
        Assert.Equal(-0.5f, Helm.Toward(15f, 30f, 1f, -0.5f, 0f), 4);
    }

    [Fact]
    public void SurfaceIsTheTopOfTheWaterColumnOrOfTheCellBelow()
    {
        World world = Host.NewWorld();
        // Water fills cells 0 to 2, and SurfaceInCell 0.5 puts the top at 2.5. A point inside the
        // water, or in the cell just above it, finds 2.5; one at 4.5 finds none.
        Assert.True(WaterSurface.SurfaceAt(world, new Vector3(0f, 0.3f, 0f), out float y));
        Assert.Equal(Host.Surface, y);
        Assert.True(WaterSurface.SurfaceAt(world, new Vector3(0f, 3.2f, 0f), out y));
        Assert.Equal(Host.Surface, y);
        Assert.False(WaterSurface.SurfaceAt(world, new Vector3(0f, 4.5f, 0f), out y));
    }

    [Fact]
    public void LookRayMeetsTheSurfaceWithinRange()
    {
        World world = Host.NewWorld();
        // The ray drops 1 m per metre forward, so it meets the surface 2 m down at z 2. That is √8
        // ≈ 2.83 m along the ray: within 5, beyond 2.5.
        var ray = new Ray(new Vector3(0f, 4.5f, 0f), new Vector3(0f, -1f, 1f));
        Assert.True(WaterSurface.RayToSurface(world, ray, 5f, out Vector3 hit));
        Assert.Equal(new Vector3(0f, Host.Surface, 2f).ToString("F3"), hit.ToString("F3"));
        Assert.False(WaterSurface.RayToSurface(world, ray, 2.5f, out hit));
        // A level ray never reaches the surface, and a ray starting at y 1 under the surface finds
        // none.
        Assert.False(WaterSurface.RayToSurface(world, new Ray(ray.origin, Vector3.forward), 5f, out hit));
        Assert.False(WaterSurface.RayToSurface(world, new Ray(new Vector3(0f, 1f, 0f), Vector3.down), 5f, out hit));
    }
}
