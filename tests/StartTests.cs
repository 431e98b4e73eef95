// Jobs 1 to 9: the mod's start and its `boats` console command, run through the stand-in console;
// then the shipped data and the rules BoatConfig keeps.
using System.Linq;
using Boats;
using Boats.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Runs the mod's start and each subcommand of its boats console command through Host.Type,
/// checking the printed lines; then checks the shipped boat data and BoatConfig's spec cache.
/// Host.Start does its work only once per run, so load and patch checks hold in any test order.
/// Most tests call Host.NewWorld first, which also calls BoatConfig.Forget, so an edit made with
/// "boats set" in one test does not reach the next. The assembly attribute in Host turns off
/// parallel tests, and these tests rely on that because they share the world, console and log.
/// </summary>
public class StartTests
{
    [Fact]
    public void LoadAppliesEveryPatchAndLogsTheVersion()
    {
        Host.Start();
        Assert.True(BoatsMod.PlacementPatched);
        // The load line is searched anywhere in Log.Lines, since Start may already have run in an
        // earlier test.
        Assert.Contains("INF [Boats] v1.0.0 for game V3.2.0-V3.5.0 loaded on stand-in host 1.0.", Log.Lines);
        // Each of these five game methods must list the mod's Harmony id among its patch owners.
        var patched = new[] { AccessTools.Method(typeof(ItemActionSpawnVehicle), "CalcSpawnPosition"), AccessTools.Method(typeof(vp_FPController), "FixedMove"),
            AccessTools.Method(typeof(EntityAlive), "CalcIfInElevator"), AccessTools.Method(typeof(XUiC_Radial), "SetCurrentEntityData"), AccessTools.Method(typeof(XUiC_Radial), "CallContextAction") };
        foreach (var method in patched)
            Assert.Contains(BoatsMod.HarmonyId, Harmony.GetPatchInfo(method).Owners);
    }

    [Fact]
    public void ListShowsEachBoatOrSaysWhyNot()
    {
        Host.NewWorld();
        Assert.Equal(new[] { "No boat in the world." }, Host.Type("boats"));
        Host.Boat("vehicleBoatsRowboat", 3f, 4f);
        string line = Assert.Single(Host.Type("boats"));
        Assert.StartsWith("vehicleBoatsRowboat #", line);
        // The line ends with the boat's state ("empty" when nobody rides it) and its position to
        // one decimal.
        Assert.EndsWith(", empty at (3.0, 2.7, 4.0)", line);
        // Clearing the world switches the answer to "No world loaded.".
        GameManager.Instance.World = null;
        Assert.Equal(new[] { "No world loaded." }, Host.Type("boats"));
    }

    [Fact]
    public void CheckReportsVersionPatchAndClasses()
    {
        Host.NewWorld();
        Assert.Equal(new[] { "Boats v1.0.0 for game V3.2.0-V3.5.0", "launch onto water: on", "vehicleBoatsAirboat: ok", "vehicleBoatsRowboat: ok" }, Host.Type("boats check"));
    }

    [Fact]
    public void SurfaceSetsTheWaterHeightOrPrintsTheParseError()
    {
        Host.NewWorld();
        Assert.Equal(new[] { "water surface drawn 0.70 up its top block" }, Host.Type("boats surface 0.7"));
        Assert.Equal(0.7f, WaterSurface.SurfaceInCell);
        // An unreadable value prints a single line starting "boats: " and leaves the surface
        // height at 0.7.
        Assert.StartsWith("boats: ", Assert.Single(Host.Type("boats surface x")));
        Assert.Equal(0.7f, WaterSurface.SurfaceInCell);
    }

    [Fact]
    public void WakeWakesOnlyLocalSleepingBoats()
    {
        Host.NewWorld();
        EntityVBoat asleep = Host.Boat("vehicleBoatsRowboat"), remote = Host.Boat("vehicleBoatsRowboat", 4f);
        // Both boats are put to sleep, and the second is flagged remote. Only the local one must
        // wake and be counted.
        asleep.RBActive = remote.RBActive = false;
        remote.isEntityRemote = true;
        Assert.Equal(new[] { "1 boat(s) woken" }, Host.Type("boats wake"));
        Assert.True(asleep.RBActive);
        Assert.False(remote.RBActive);
    }

    [Fact]
    public void ResetForgetsEditsAndRebuildsFromTheFile()
    {
        Host.NewWorld();
        EntityVBoat boat = Host.Boat("vehicleBoatsRowboat");
        // thrust.0 is raised to 5 and then reset; afterwards both the boat's live Spec and a
        // freshly built spec read the file's forward thrust of 2.
        Host.Type("boats set thrust.0 5");
        Assert.Equal(new[] { "live changes dropped" }, Host.Type("boats reset"));
        Assert.Equal(2f, boat.Spec.ThrustFwd);
        Assert.Equal(2f, BoatConfig.For(boat.vehicle).ThrustFwd);
    }

    [Fact]
    public void GetShowsTheRiddenBoatElseTheNearest()
    {
        World world = Host.NewWorld();
        Assert.Equal(new[] { "No boat in the world." }, Host.Type("boats get"));
        EntityVBoat far = Host.Boat("vehicleBoatsAirboat", -8f);
        Host.Boat("vehicleBoatsRowboat", 8f);
        // With nobody aboard, the boat nearest the player is shown: the player stands at x 14, so
        // the rowboat at x 8 (6 away) wins over the airboat at x -8 (22 away).
        Assert.StartsWith("vehicleBoatsRowboat -> Rowboat: footprint 1.2x3", Assert.Single(Host.Type("boats get")));
        // Once the player rides the far airboat, that boat is shown instead of the nearer one.
        far.AttachEntityToSelf(Host.Player, 1);
        Assert.StartsWith("vehicleBoatsAirboat -> Airboat: footprint 2x4", Assert.Single(Host.Type("boats get")));
    }

    [Fact]
    public void SetChangesEveryBoatOfTheVehicleAndRefusesBadInput()
    {
        Host.NewWorld();
        EntityVBoat near = Host.Boat("vehicleBoatsRowboat", 8f), other = Host.Boat("vehicleBoatsRowboat", -8f);
        EntityVBoat airboat = Host.Boat("vehicleBoatsAirboat", -4f);
        // thrust.0 is the first of the three thrust numbers, so the reply lists thrust as 5/1/3
        // with only that value changed.
        Assert.Contains("thrust 5/1/3", Assert.Single(Host.Type("boats set thrust.0 5")));
        // All rowboats share one spec object, so the edit reaches the other rowboat, and a rowboat
        // spawned later gets it too. The airboat keeps its own forward thrust of 6.
        Assert.Same(near.Spec, other.Spec);
        Assert.Equal(5f, other.Spec.ThrustFwd);
        Assert.Equal(6f, airboat.Spec.ThrustFwd);
        Assert.Same(near.Spec, Host.Boat("vehicleBoatsRowboat").Spec);
        // A missing value prints the usage line, a non-number is named, and an unknown value name
        // is refused.
        Assert.Equal(new[] { "boats set <name> <value>" }, Host.Type("boats set thrust.0"));
        Assert.Equal(new[] { "'x' is not a number" }, Host.Type("boats set thrust.0 x"));
        Assert.Equal(new[] { "no value called 'y'" }, Host.Type("boats set y 1"));
    }

    [Fact]
    public void HelpShowsTheHelpAndTheDescription()
    {
        Host.Start();
        var command = new ConsoleCmdBoats();
        // "help boats" prints getHelp alone, and bare "help" lists the command as "boats - " plus
        // its description.
        Assert.Equal(new[] { command.getHelp() }, Host.Type("help boats"));
        Assert.Contains("boats - " + command.getDescription(), Host.Type("help"));
    }

    [Fact]
    public void ShippedDataMakesBothBoats()
    {
        Host.NewWorld();
        var kinds = new System.Collections.Generic.HashSet<SpotKind>();
        foreach (string name in new[] { "vehicleBoatsAirboat", "vehicleBoatsRowboat" })
        {
            // Each shipped entity class must map to EntityVBoat.
            Assert.Equal(typeof(EntityVBoat), EntityClass.GetEntityClass(EntityClass.FromString(name)).classname);
            BoatSpec spec = Host.Boat(name).Spec;
            Assert.Empty(spec.BadSpots);
            Assert.Equal(name.EndsWith("Airboat") ? BoatKind.Airboat : BoatKind.Rowboat, spec.Kind);
            kinds.UnionWith(spec.Spots.Select(s => s.Kind));
        }
        // Across both boats the spots must cover five different spot kinds.
        Assert.Equal(5, kinds.Count);
    }

    [Fact]
    public void KeptSpecWinsOverTheFileUntilForget()
    {
        Host.NewWorld();
        Vehicle vehicle = Host.Boat("vehicleBoatsRowboat").vehicle;
        BoatSpec fromFile = BoatConfig.For(vehicle), kept = new BoatSpec();
        // With no kept spec, each For call builds a new spec from the file.
        Assert.NotSame(fromFile, BoatConfig.For(vehicle));
        // Keep pins a spec, and For returns it until Forget drops it; after that For parses the
        // file again, giving forward thrust 2.
        BoatConfig.Keep(vehicle, kept);
        Assert.Same(kept, BoatConfig.For(vehicle));
        BoatConfig.Forget();
        Assert.NotSame(kept, BoatConfig.For(vehicle));
        Assert.Equal(2f, BoatConfig.For(vehicle).ThrustFwd);
    }
}
