// Jobs 21 to 25: the vehicle parts the stand-in makes from the shipped vehicles.xml, run by its
// frames on a boat with the model's nodes, and the shared compat code.
using System;
using System.Collections.Generic;
using System.Linq;
using LorviRia.Compat;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives boats from Host through world.Run frames and checks how the vehicle parts move the
/// model's nodes: the helm arm and rudders, the oars and the propeller. The first three tests each
/// build a fresh lake with Host.NewWorld, spawn a boat with its named nodes, seat the driver with
/// Host.Drive, set movement input, run for a set time and read node rotations. The last two need no
/// world: they check the GameLog wrappers against Log.Lines, and AddBuffCompat on a bare
/// EntityBuffs.
/// </summary>
public class PartsTests
{
    /// <summary>
    /// Signed angle in degrees between Vector3.forward and the node's local forward, with its sign
    /// taken about Vector3.up.
    /// </summary>
    static float Yaw(Transform node) { return Vector3.SignedAngle(Vector3.forward, node.localRotation * Vector3.forward, Vector3.up); }

    [Fact]
    public void HelmTurnsTheArmAndRuddersFromTheirRestWithTheSteering()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsAirboat");
        Transform arm = boat.transform.Find("Helm"), rudder = boat.transform.Find("RudderL");
        // The left rudder gets a rest yaw of 10 degrees before driving, so the later check shows
        // that steering adds to the rest yaw rather than replacing it.
        rudder.localRotation = Quaternion.Euler(0f, 10f, 0f);
        Host.Drive(boat);
        boat.movementInput.moveStrafe = 1f;
        world.Run(0.5f);
        Assert.Equal(1f, boat.vehicle.CurrentSteeringPercent, 4);
        Assert.Equal(20f, Quaternion.Angle(Quaternion.identity, arm.localRotation), 2);
        // 10 - 30 = -20: the left rudder keeps its 10 degree rest and turns 30 the other way at
        // full steering, while the right rudder, resting at zero, reads -30.
        Assert.Equal(10f - 30f, Yaw(rudder), 2);
        Assert.Equal(-30f, Yaw(boat.transform.Find("RudderR")), 2);
        // Every IK target of the helm part must be the Helm node itself.
        Assert.All(boat.vehicle.FindPart<VPBoatHelm>().ikTargets, t => Assert.Same(arm, t.transform));
    }

    [Fact]
    public void OarsSweepAndLiftThroughTheStrokeAndSteeringWorksOneHarder()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsRowboat");
        Transform port = boat.transform.Find("OarPort"), starboard = boat.transform.Find("OarStarboard");
        Host.Drive(boat);
        boat.movementInput.moveStrafe = 1f;
        // With strafe input alone, the starboard oar is expected to stay within 1 degree of rest
        // while the port oar swings more than 5 degrees.
        world.Run(1f);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, starboard.localRotation), 1);
        Assert.True(Quaternion.Angle(Quaternion.identity, port.localRotation) > 5f);
        boat.movementInput.moveStrafe = 0f;
        boat.movementInput.moveForward = 1f;
        var yaws = new List<float>();
        float lift = 0f;
        // 100 frames of 0.02 s give 2 s of rowing, sampled once per frame.
        for (int i = 0; i < 100; i++)
        {
            world.Run(0.02f);
            yaws.Add(Yaw(starboard));
            // lift keeps the largest tilt of the oar's up axis away from vertical over all
            // samples; the test expects a peak of 13 degrees.
            lift = Math.Max(lift, Vector3.Angle(Vector3.up, starboard.localRotation * Vector3.up));
        }
        Assert.True(yaws.Max() - yaws.Min() > 45f);
        Assert.Equal(13f, lift, 0);
        // Both oars must stay mirror images: the port yaw equals the starboard yaw negated.
        Assert.Equal(-Yaw(starboard), Yaw(port), 1);
    }

    [Fact]
    public void PropellerSpinsWithTheThrottleAndWindsDownWhenTheEngineStops()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsAirboat");
        Transform prop = boat.transform.Find("Propeller");
        Host.Drive(boat);
        boat.movementInput.moveForward = 1f;
        world.Run(3f);
        Quaternion before = prop.localRotation;
        world.Run(0.02f);
        // At full spin the propeller is expected to turn 8 revolutions a second: 8 × 360 × 0.02 =
        // 57.6 degrees in one frame.
        Assert.Equal(8f * 360f * 0.02f, Quaternion.Angle(before, prop.localRotation), 0);
        boat.IsEngineRunning = false;
        world.Run(1f);
        before = prop.localRotation;
        world.Run(0.02f);
        // 1.02 s after the stop (1 s run plus the measured frame), 8 - 1.6 × 1.02 = 6.368 rev/s,
        // about 45.8 degrees per frame. This is a linear wind-down of 1.6 rev/s each second.
        Assert.Equal((8f - 1.6f * 1.02f) * 360f * 0.02f, Quaternion.Angle(before, prop.localRotation), 0);
        // At that rate 8 rev/s stops in 5 s, so 6 s after the stop the propeller must stand still.
        world.Run(5f);
        before = prop.localRotation;
        world.Run(0.02f);
        Assert.Equal(0f, Quaternion.Angle(before, prop.localRotation), 1);
    }

    [Fact]
    public void GameLogReachesTheGamesLog()
    {
        // Log.Lines is shared by all tests, so only the lines added from this count on are
        // compared.
        int start = Log.Lines.Count;
        GameLog.Error("plain {x}");
        GameLog.Error("{0} of {1}", 1, 2);
        GameLog.Error("{bad", 1);
        GameLog.Exception(new InvalidOperationException("boom"));
        GameLog.Out("out");
        GameLog.Warning("careful");
        // Braces with no arguments, and the malformed "{bad" with an argument, are written as
        // given. An exception is written as its type and message. Each line carries the ERR, EXC,
        // INF or WRN prefix of its level.
        Assert.Equal(new[] { "ERR plain {x}", "ERR 1 of 2", "ERR {bad", "EXC System.InvalidOperationException: boom", "INF out", "WRN careful" }, Log.Lines.Skip(start));
        // Asking Bind for Error with an int parameter type is expected to yield null rather than
        // throw.
        Assert.Null(GameLog.Bind<Action<string>>(typeof(Log), "Error", typeof(int)));
    }

    [Fact]
    public void AddBuffCompatAddsThroughTheBoundAddBuff()
    {
        var buffs = new EntityBuffs();
        Assert.Equal(EntityBuffs.BuffStatus.Added, buffs.AddBuffCompat("buffBoatsWet"));
        Assert.Equal(new[] { "buffBoatsWet" }, buffs.ActiveBuffs);
    }
}
