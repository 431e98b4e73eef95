// Jobs 15 to 20: aboard, through the game's own calls and the mod's patches on them; then the rules
// under them: Spots and EntityVBoat.TapCommand/TapRuns.
using System.Collections.Generic;
using System.Reflection;
using Boats.Core;
using UnityEngine;
using Xunit;

public class AboardTests
{
    const string Rowboat = "vehicleBoatsRowboat", Airboat = "vehicleBoatsAirboat";

    // the rowboat's spots in its model: helm at the middle, seat 1 astern, locker ahead, ladder to starboard.
    static void AtHelm(EntityVBoat boat) { Host.LookDownAt(boat, 0f, 0f, 0f); }
    static void AtSeat(EntityVBoat boat) { Host.LookDownAt(boat, 0f, 0f, -1.1f); }
    static void AtLocker(EntityVBoat boat) { Host.LookDownAt(boat, 0f, 0f, 1.1f); }
    /// <summary>
    /// Three units to the side, where the prompt and tap tests expect no spot to be in the sights.
    /// </summary>
    static void AtNothing(EntityVBoat boat) { Host.LookDownAt(boat, 3f, 0f, 0f); }

    /// <summary>
    /// A plain EntityPlayer, not Host.Player, spawned with no class so it can fill seats; each call
    /// lists one more entity in the world.
    /// </summary>
    static EntityPlayer Rider(World world)
    {
        return (EntityPlayer)world.Spawn(typeof(EntityPlayer), "rider", null, Vector3.zero);
    }

    /// <summary>
    /// Each [E] in the expected prompts is the binding that the stub XUiUtils wraps in brackets;
    /// the airboat's engine spot gives a plain line with no binding.
    /// </summary>
    [Fact]
    public void PromptNamesWhatTheSightsAreOn()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat(Rowboat), airboat = Host.Boat(Airboat, 5f);
        AtHelm(boat);
        Assert.Equal("[E][E] Take the helm (Rowboat)", boat.GetActivationText());
        AtSeat(boat);
        Assert.Equal("[E][E] Sit down (Rowboat)", boat.GetActivationText());
        AtLocker(boat);
        Assert.Equal("[E][E] Open the locker (Rowboat)", boat.GetActivationText());
        AtNothing(boat);
        Assert.Equal("[E][E] Aim at the helm, a seat or the locker of the Rowboat", boat.GetActivationText());
        Host.LookDownAt(airboat, 0f, 0f, -1.8f);
        Assert.Equal("This is the engine (Airboat)", airboat.GetActivationText());
        // Riders fill the helm (seat 0) and seat 1, so both of these spots now read as taken.
        boat.AttachEntityToSelf(Rider(world), 0);
        boat.AttachEntityToSelf(Rider(world), 1);
        AtHelm(boat);
        Assert.Equal("Someone is at the helm (Rowboat)", boat.GetActivationText());
        AtSeat(boat);
        // The owner "someone else" is neither the local id "local" nor in allowedUsers, so
        // IsLockedForLocalPlayer turns true and a ttLocked line leads the prompt.
        boat.isLocked = true;
        boat.ownerId = "someone else";
        Assert.Equal("ttLocked\nThis seat is taken (Rowboat)", boat.GetActivationText());
    }

    /// <summary>
    /// The workstations class goes into the boat's Properties, which the Vehicle took from the
    /// shared Vehicle.PropertyMap, so the finally block removes it to leave other tests' rowboats
    /// unchanged.
    /// </summary>
    [Fact]
    public void PromptSendsStationsToMobileWorkstationsOrSaysItIsMissing()
    {
        Host.NewWorld();
        EntityVBoat boat = Host.Boat(Rowboat);
        var stations = new DynamicProperties();
        stations.Values["slot0"] = "workbench";
        boat.vehicle.Properties.Classes["workstations"] = stations;
        // The private static stationHookLooked is cleared before each prompt so that loading the
        // assembly can change the second one: before the load the prompt ends with the missing-mod
        // line, and after it the prompt is the text that MobileWorkstations.Patches.Text builds
        // from slot0.
        FieldInfo looked = typeof(EntityVBoat).GetField("stationHookLooked", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            AtNothing(boat);
            looked.SetValue(null, false);
            Assert.EndsWith(" Rowboat\nThe workstations aboard need the Mobile Workstations mod.", boat.GetActivationText());
            Assembly.Load("MobileWorkstations");
            looked.SetValue(null, false);
            Assert.Equal("Use a workstation: workbench", boat.GetActivationText());
        }
        finally
        {
            boat.vehicle.Properties.Classes.Remove("workstations");
        }
    }

    /// <summary>
    /// The base class's drive, ride and storage come first, then CmdSit. At the seat only sit is
    /// allowed, and at the helm only drive; ride is refused even with seat 1 free, where the base
    /// rule FreeSeat(1) would allow it. Sitting while aiming at the helm seats nobody. Sitting at
    /// the seat puts the player in seat 1, turns off the NavObject, and makes sit refused from then
    /// on.
    /// </summary>
    [Fact]
    public void SitAndDriveAreOfferedOnlyAtTheirSpotsAndRideNever()
    {
        Host.NewWorld();
        EntityVBoat boat = Host.Boat(Rowboat);
        EntityPlayerLocal player = Host.Player;
        var commands = new List<string>();
        boat.InitLocalActivationCommands(c => commands.Add(c.commandId));
        Assert.Equal(new[] { "drive", "ride", "storage", EntityVBoat.CmdSit }, commands);
        AtSeat(boat);
        Assert.Equal((true, false, false), (boat.AllowActivationCommand(EntityVBoat.CmdSit, player), boat.AllowActivationCommand("drive", player), boat.AllowActivationCommand("ride", player)));
        AtHelm(boat);
        Assert.Equal((false, true), (boat.AllowActivationCommand(EntityVBoat.CmdSit, player), boat.AllowActivationCommand("drive", player)));
        boat.OnEntityActivated(new EntityActivationCommand(EntityVBoat.CmdSit, "drive", null, null), player);
        Assert.Null(player.AttachedToEntity);
        AtSeat(boat);
        boat.OnEntityActivated(new EntityActivationCommand(EntityVBoat.CmdSit, "drive", null, null), player);
        Assert.Same(player, boat.GetAttached(1));
        Assert.False(boat.NavObject.IsActive);
        Assert.False(boat.AllowActivationCommand(EntityVBoat.CmdSit, player));
    }

    /// <summary>
    /// Three refusals in turn: an item action still running, the windowpaging window open, and the
    /// passive effect the test sets to 1. Seat 1 is still empty after all three, and only the
    /// effect's refusal is expected to play a sound.
    /// </summary>
    [Fact]
    public void SitIsRefusedWhileBusyOrBarred()
    {
        Host.NewWorld();
        EntityVBoat boat = Host.Boat(Rowboat);
        EntityPlayerLocal player = Host.Player;
        var sit = new EntityActivationCommand(EntityVBoat.CmdSit, "drive", null, null);
        AtSeat(boat);
        player.inventory.holdingItemActionRunning = true;
        boat.OnEntityActivated(sit, player);
        player.inventory.holdingItemActionRunning = false;
        player.PlayerUI.windowManager.Open("windowpaging");
        boat.OnEntityActivated(sit, player);
        // The stub GUIWindowManager cannot close a window, so a new LocalPlayerUI stands in for
        // closing windowpaging.
        player.PlayerUI = new LocalPlayerUI();
        player.Effects[(PassiveEffects)179] = 1f;
        // Cleared so that the check sees only the sound of the effect's refusal.
        Audio.Manager.Played.Clear();
        boat.OnEntityActivated(sit, player);
        Assert.Null(boat.GetAttached(1));
        Assert.Equal(new[] { "twitch_no_attack" }, Audio.Manager.Played);
        // With the effect gone nothing bars the sit, and the player takes seat 1.
        player.Effects.Clear();
        boat.OnEntityActivated(sit, player);
        Assert.Same(player, boat.GetAttached(1));
    }

    /// <summary>
    /// While the rider holds seat 1, Host.Player gets -1 for that seat, yet the rider may take the
    /// same seat again and gets 1.
    /// </summary>
    [Fact]
    public void ServerRefusesASeatHeldByAnother()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat(Rowboat);
        EntityPlayer rider = Rider(world);
        Assert.Equal(1, boat.AttachEntityToSelf(rider, 1));
        Assert.Equal(-1, boat.AttachEntityToSelf(Host.Player, 1));
        Assert.Equal(1, boat.AttachEntityToSelf(rider, 1));
        // Off the server the same call returns 1, so the refusal holds only on the server.
        // ConnectionManager.Instance is static and shared, which is why finally restores IsServer.
        ConnectionManager.Instance.IsServer = false;
        try
        {
            Assert.Equal(1, boat.AttachEntityToSelf(Host.Player, 1));
        }
        finally
        {
            ConnectionManager.Instance.IsServer = true;
        }
    }

    /// <summary>
    /// The stub XUiC_Radial keeps the last usable slot selected, runs it at once only when it is
    /// the only usable slot, and otherwise clears the selection. At the seat the test expects slot
    /// 3, CmdSit, preselected but not run.
    /// </summary>
    [Fact]
    public void RadialMenuPreselectsTheSightsCommandAndRunsNoOtherAlone()
    {
        Host.NewWorld();
        EntityVBoat boat = Host.Boat(Rowboat);
        var radial = new XUiC_Radial();
        AtSeat(boat);
        radial.SetCurrentEntityData(boat, Host.Player);
        Assert.Equal(3, radial.selectedIndex);
        Assert.Null(Host.Player.AttachedToEntity);
        // Off every spot the menu is expected to end closed and no storage window to open, while
        // the selection stays on a usable slot.
        AtNothing(boat);
        radial.SetCurrentEntityData(boat, Host.Player);
        Assert.False(radial.IsOpen);
        Assert.False(Host.Player.PlayerUI.windowManager.IsWindowOpen("vehicleStorage"));
        Assert.True(radial.menuItemState[radial.selectedIndex]);
        // On the locker the radial is expected to open the stub's vehicleStorage window.
        AtLocker(boat);
        radial.SetCurrentEntityData(boat, Host.Player);
        Assert.True(Host.Player.PlayerUI.windowManager.IsWindowOpen("vehicleStorage"));
    }

    /// <summary>
    /// Launch spots are compared as strings to two decimals, so a small float error does not fail
    /// the test.
    /// </summary>
    [Fact]
    public void LaunchPutsABoatOnTheWaterUnderTheLookUnlessTerrainIsNearer()
    {
        World world = Host.NewWorld();
        EntityPlayerLocal player = Host.Player;
        ItemActionSpawnVehicle rowboat = ItemClass.GetItemClass("vehicleBoatsRowboatPlaceable").Actions[0];
        ItemActionSpawnVehicle airboat = ItemClass.GetItemClass("vehicleBoatsAirboatPlaceable").Actions[0];
        player.EyePosition = new Vector3(14f, 4.6f, 0f);
        player.LookDirection = new Vector3(-1f, -0.5f, 0f);
        Vector3 at = Vector3.zero;
        Assert.True(rowboat.CalcSpawnPosition(player, ref at));
        Assert.Equal(new Vector3(9.8f, Host.Surface - 0.03f, 0f).ToString("F2"), at.ToString("F2"));
        // The look line drops 0.5 per unit of x from (14, 4.6), so it reaches x 11 at height 3.1,
        // inside this solid cell. The spot is then expected above 3, on the nearer terrain rather
        // than on the water.
        world.Fill(new Vector3i(10, 3, 0), new Vector3i(10, 3, 0), false);
        rowboat.CalcSpawnPosition(player, ref at);
        Assert.True(at.y > 3f);
        // The steeper look drops 1.5 per unit across. With BoatsWaterOnly set on the airboat's
        // entity class, the rowboat still gets a spot but the airboat is refused.
        player.LookDirection = new Vector3(-1f, -1.5f, 0f);
        EntityClass.GetEntityClass(EntityClass.FromString(Airboat)).Properties.Values["BoatsWaterOnly"] = "true";
        Assert.True(rowboat.CalcSpawnPosition(player, ref at));
        Assert.False(airboat.CalcSpawnPosition(player, ref at));
    }

    /// <summary>
    /// world.Run calls each entity's Update, and a Vehicle connects its parts to the model on its
    /// first Update, so the boat is set up before the walker moves.
    /// </summary>
    [Fact]
    public void WalkingIntoABoatLowersTheStepForThatMoveOnly()
    {
        World world = Host.NewWorld();
        Host.Boat(Rowboat);
        world.Run(0.02f);
        var walker = new GameObject("walker").AddComponent<vp_FPController>();
        walker.m_Transform = walker.transform;
        walker.m_CharacterController = walker.gameObject.AddComponent<CharacterController>();
        walker.transform.position = new Vector3(-1.2f, 0.5f, 0f);
        walker.m_MotorThrottle = new Vector3(0.1f, 0f, 0f);
        // The stub FixedMove copies m_StepHeight into stepOffset, so the 0.1 after the move in +x,
        // into the boat, comes from the patch, which leaves m_StepHeight at 0.3. A move away gives
        // 0.3 again.
        walker.FixedMove();
        Assert.Equal((0.1f, 0.3f), (walker.m_CharacterController.stepOffset, walker.m_StepHeight));
        walker.m_MotorThrottle = new Vector3(-0.1f, 0f, 0f);
        walker.FixedMove();
        Assert.Equal((0.3f, 0.3f), (walker.m_CharacterController.stepOffset, walker.m_StepHeight));
    }

    /// <summary>
    /// After one step of the world connects the boat's parts, feet 0.7 to starboard and 1.2 below
    /// the boat count as on a ladder, while feet 0.7 to the other side at the boat's height do not.
    /// </summary>
    [Fact]
    public void FeetInAClimbSpotAreOnALadder()
    {
        World world = Host.NewWorld();
        EntityVBoat boat = Host.Boat(Rowboat);
        world.Run(0.02f);
        EntityPlayerLocal player = Host.Player;
        player.position = boat.position + new Vector3(0.7f, -1.2f, 0f);
        player.CalcIfInElevator();
        Assert.True(player.bInElevator);
        player.position = boat.position + new Vector3(-0.7f, 0f, 0f);
        player.CalcIfInElevator();
        Assert.False(player.bInElevator);
    }

    /// <summary>
    /// Six entries, of which two are good. Corners may come in any order ("1,1,1, 0,0,0" becomes
    /// 0,0,0..1,1,1), and a kind may carry a number or a name. The four bad entries lack the colon,
    /// have five numbers, use x as a coordinate, or use x as the sit's number, and each one lands
    /// in bad. A null text gives no spots.
    /// </summary>
    [Fact]
    public void SpotsParseKindsAndCornersInAnyOrder()
    {
        var bad = new List<string>();
        Spot[] s = Spots.Parse("sit 2: 1,1,1, 0,0,0; look gauge: 0,0,0,1,1,1; drive 0,0,0,1,1,1; climb: 0,0,0,1,1; storage: 0,0,0,1,1,x; sit x: 0,0,0,1,1,1", bad);
        Assert.Equal(new[] { "sit 2 0,0,0..1,1,1", "look gauge 0,0,0..1,1,1" }, new[] { s[0].ToString(), s[1].ToString() });
        Assert.Equal(4, bad.Count);
        Assert.Empty(Spots.Parse(null));
    }

    /// <summary>
    /// Along +z the boxes begin at 1 (climb), 2 (drive) and 3 (storage). The nearer climb box is
    /// passed over and drive is picked. The fourth argument still allows drive at 1.95 but not at
    /// 1.5, and a fifth argument of 1.9 puts it out of reach. From z 2.2, inside drive, storage is
    /// picked instead, and a zero direction picks nothing.
    /// </summary>
    [Fact]
    public void PickTakesTheNearestSpotWithinReachAndTheSightsHit()
    {
        Spot[] s = Spots.Parse("climb: -1,-1,1, 1,1,1.5; storage: -1,-1,3, 1,1,4; drive: -1,-1,2, 1,1,2.5");
        float[] o = { 0f, 0f, 0f }, d = { 0f, 0f, 2f };
        Assert.Equal(2, Spots.Pick(s, o, d, float.MaxValue, 4.5f));
        Assert.Equal(2, Spots.Pick(s, o, d, 1.95f, 4.5f));
        Assert.Equal(-1, Spots.Pick(s, o, d, 1.5f, 4.5f));
        Assert.Equal(-1, Spots.Pick(s, o, d, float.MaxValue, 1.9f));
        Assert.Equal(1, Spots.Pick(s, new[] { 0f, 0f, 2.2f }, d, float.MaxValue, 4.5f));
        Assert.Equal(-1, Spots.Pick(s, o, new[] { 0f, 0f, 0f }, float.MaxValue, 4.5f));
    }

    /// <summary>
    /// The box's bounds count as inside, so x 1 on its face lies in the climb box; with no sit
    /// spot, Inside for Sit is false. Enter along +z misses from x 2, meets the box at t 1 from z
    /// -1, and misses from z 3, where the box lies behind the start.
    /// </summary>
    [Fact]
    public void InsideAndEnterTestTheBoxes()
    {
        Spot[] s = Spots.Parse("climb: 0,0,0, 1,1,1");
        Assert.True(Spots.Inside(s, SpotKind.Climb, new[] { 1f, 0.5f, 0f }));
        Assert.False(Spots.Inside(s, SpotKind.Sit, new[] { 0.5f, 0.5f, 0.5f }));
        Assert.False(Spots.Enter(s[0], new[] { 2f, 0.5f, -1f }, new[] { 0f, 0f, 1f }, out float t));
        Assert.True(Spots.Enter(s[0], new[] { 0.5f, 0.5f, -1f }, new[] { 0f, 0f, 1f }, out t));
        Assert.Equal(1f, t);
        Assert.False(Spots.Enter(s[0], new[] { 0.5f, 0.5f, 3f }, new[] { 0f, 0f, 1f }, out t));
    }

    /// <summary>
    /// On the airboat, 1.2 astern is a drive spot, so a tap runs drive there but not storage. At
    /// 1.8 astern, the engine's look spot, no command is the sights' own, yet a tap may still run
    /// storage. Off every spot a tap runs not even drive.
    /// </summary>
    [Fact]
    public void TapRunsTheSightsCommandAnythingOnALookSpotAndNothingOffSpots()
    {
        Host.NewWorld();
        EntityVBoat boat = Host.Boat(Airboat);
        EntityPlayerLocal player = Host.Player;
        Host.LookDownAt(boat, 0f, 0f, -1.2f);
        Assert.Equal("drive", boat.TapCommand(player));
        Assert.Equal((true, false), (boat.TapRuns(player, "drive"), boat.TapRuns(player, "storage")));
        Host.LookDownAt(boat, 0f, 0f, -1.8f);
        Assert.Null(boat.TapCommand(player));
        Assert.True(boat.TapRuns(player, "storage"));
        Host.LookDownAt(boat, 3f, 0f, 0f);
        Assert.False(boat.TapRuns(player, "drive"));
    }
}
