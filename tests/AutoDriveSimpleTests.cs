/*
 * Runs the AutoDriveSimple script against the in-memory world and checks what it prints. Each test
 * writes any scripts/ files it needs, creates the script, then feeds host command lines through
 * Host.Execute and looks for subtitles and native-call lines in the captured text. The constructor
 * resets Sim, sends its printing into a StringWriter and makes a new temporary folder the current
 * directory, so the relative scripts/ paths land there. Dispose restores the directory and deletes
 * the folder. Because Reset numbers handles from 1, the player ped is always 1 and the first
 * vehicle made is 2, which is why most expected calls begin "(1, 2,".
 */
using System;
using System.IO;
using GTA;
using Xunit;

// The stand-in's world is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AutoDriveSimpleTests : IDisposable
{
    private readonly StringWriter output = new StringWriter();
    private readonly string previousDirectory = Environment.CurrentDirectory;
    /// <summary>
    /// The GUID in "N" format gives each test instance its own folder, so files written by one test
    /// are never read by another.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public AutoDriveSimpleTests()
    {
        // Reset also empties Sim.Scripts, so script instances from earlier tests stop receiving
        // ticks and keys and cannot print into this test's output.
        Sim.Reset();
        Sim.Out = output;
        Directory.CreateDirectory(Path.Combine(directory, "scripts"));
        // Write uses a relative "scripts" path, which resolves against this folder from here on.
        Environment.CurrentDirectory = directory;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = previousDirectory;
        Directory.Delete(directory, true);
    }

    // Writes a file of the script's scripts/ folder.
    private void Write(string name, params string[] lines) => File.WriteAllLines(Path.Combine("scripts", name), lines);

    // Creates the script as the host does, then runs host commands; returns what they printed.
    private string Start(params string[] lines)
    {
        // The Script base constructor adds the instance to Sim.Scripts, so it receives ticks and
        // key presses without being stored. Run then clears the output, so whatever the
        // constructor printed, such as the loading subtitle, is not returned.
        new AutoDriveSimple();
        return Run(lines);
    }

    private string Run(params string[] lines)
    {
        // Clearing first makes each call return only what its own lines printed, so DoesNotContain
        // checks cannot match text from earlier steps.
        output.GetStringBuilder().Clear();
        foreach (string line in lines)
        {
            // Execute echoes each line after "> " and reports an unparsable line as "? skipped"
            // without throwing, so a mistyped command only shows in the returned text.
            Host.Execute(line);
        }

        return output.ToString();
    }

    /// <summary>
    /// Counts non-overlapping matches: splitting "a-a" on "a" gives three pieces, so the count is
    /// 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

    [Fact]
    public void StartShowsHowManyRoadNodesAndParkingSpotsItLoaded()
    {
        // The expected counts of 2 and 2 leave out each header, the row "bad,0,0,1", the short row
        // "5,5" and the unparsable "not,a,row" row.
        Write("paths.csv", "x,y,z,speed", "0,0,0,1", "100.5,20,0,3", "bad,0,0,1");
        Write("cargens.csv", "x,y,z,heading,radius", "10,10,0,90,4", "20,10,0,-90,2", "5,5", "not,a,row,0,4");

        new AutoDriveSimple();

        Assert.Contains("Subtitle: Loaded: 2 road nodes | 2 parking spots", output.ToString());
    }

    [Fact]
    public void WanderIssuesTheWanderTaskAndTicksDoNotReplaceIt()
    {
        string printed = Start("car 0 0 0", "press F9", "tick 2000", "tick 2000");

        // The text is cut at the wander call, so only the two later ticks are checked: each one
        // sets the cruise speed again, but neither gives a drive-to-coordinate task.
        string wandering = printed.Substring(printed.IndexOf("TASK_VEHICLE_DRIVE_WANDER(1, 2,"));
        Assert.DoesNotContain("TASK_VEHICLE_DRIVE_TO_COORD", wandering);
        Assert.DoesNotContain("Destination reached", wandering);
        Assert.Equal(2, Count(wandering, "SET_DRIVE_TASK_CRUISE_SPEED"));
    }

    [Fact]
    public void SettingsRebindAKeyWithCommentAndQuotesAndKeepTheDefaultForABadValue()
    {
        // F5 and F7 are the defaults here. The quoted value with its trailing ";" comment moves
        // the normal key to F3, and the unknown key name leaves the aggressive key on F7.
        Write("AutoDriver.ini", "normal_drive_key = \"F3\" ; was F5", "aggressive_drive_key = NoSuchKey");

        Assert.DoesNotContain("Auto-Drive", Start("car 0 0 0", "waypoint 0 300 0", "press F5"));
        Assert.Contains("Enabled (normal)", Run("press F3"));
        Assert.Contains("Enabled (aggressive)", Run("press F7"));
    }

    [Fact]
    public void ModifierKeyMustBeHeldForHotkeys()
    {
        Write("AutoDriver.ini", "modifier_key = ShiftKey");

        Assert.DoesNotContain("Subtitle", Start("car 0 0 0", "waypoint 0 300 0", "press F5"));
        // "hold key" adds ShiftKey to Sim.HeldKeys, which Game.IsKeyPressed reads. Without it, F5
        // printed no subtitle at all.
        Assert.Contains("Enabled (normal)", Run("hold key ShiftKey", "press F5"));
    }

    [Fact]
    public void NormalDriveGoesToTheWaypointAtTheRoadSpeedUntilItArrives()
    {
        Write("paths.csv", "x,y,z,speed", "0,0,0,0", "0,200,0,3");

        string printed = Start("car 0 0 0", "waypoint 0 300 0", "press F5", "tick 1000", "move 0 190 0", "tick 1000", "move 0 500 0", "tick 1000");

        Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD(1, 2, 0, 300, 0, 33.5, ", printed);
        // The cruise speeds are mph times 0.44704 m/s: 20 → 8.9408, 60 → 26.8224 and 30 → 13.4112.
        // They change as the car is moved past the listed road nodes.
        Assert.Contains("SET_DRIVE_TASK_CRUISE_SPEED(1, 8.9408)", printed);
        Assert.Contains("SET_DRIVE_TASK_CRUISE_SPEED(1, 26.8224)", printed);
        Assert.Contains("SET_DRIVE_TASK_CRUISE_SPEED(1, 13.4112)", printed);
        Assert.Equal(1, Count(printed, "TASK_VEHICLE_DRIVE_TO_COORD"));

        // At 0 292 0 the car is 8 m from the waypoint. Arrival is expected once over the two ticks
        // after that, not on every tick.
        printed = Run("tick 1000", "move 0 292 0", "tick 1000", "tick 1000");
        Assert.Equal(1, Count(printed, "TASK_VEHICLE_DRIVE_TO_COORD(1, 2, 0, 300, 0, 33.5, "));
        Assert.Equal(1, Count(printed, "Destination reached"));
    }

    [Fact]
    public void NormalDriveTakesAListedMissionBlipWithoutAWaypointAndRefusesWithNeither()
    {
        Assert.Contains("You must be in a vehicle", Start("foot 0 0 0", "press F5"));
        // A blip with sprite 2 is not taken as a mission objective. The one with sprite 58 added
        // next is, and the script drives to its place, 70 70 0.
        Assert.Contains("Please set a waypoint or mission objective.", Run("car 0 0 0", "blip 2 50 50 0", "press F5"));
        Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD(1, 2, 70, 70, 0, ", Run("blip 58 70 70 0", "press F5"));
        Assert.Contains("Disabled (normal)", Run("press F5"));
    }

    [Fact]
    public void AggressiveDriveAndNormalKeySwitchingItToNormal()
    {
        string printed = Start("car 0 0 0", "waypoint 0 300 0", "press F7");
        Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD(1, 2, 0, 300, 0, 44.7, ", printed);

        printed = Run("press F5");
        Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD(1, 2, 0, 300, 0, 33.5, ", printed);
        // The first F7 switches the running normal drive to aggressive, and the second turns it
        // off.
        Assert.Contains("Disabled (aggressive)", Run("press F7", "press F7"));
    }

    [Fact]
    public void HelicopterFliesThirtyMetresAboveTheWaypoint()
    {
        string printed = Start("heli 0 0 0", "waypoint 0 300 10", "press F5", "tick 4000");

        // The waypoint's height of 10 becomes 40 in the helicopter task, 30 m above it.
        Assert.Contains("TASK_HELI_MISSION(1, 2, 0, 0, 0, 300, 40, ", printed);
        Assert.DoesNotContain("TASK_VEHICLE_DRIVE_TO_COORD", printed);
    }

    [Fact]
    public void ParkingPassesOverBlockedSpotsThenParksAndStops()
    {
        Write("cargens.csv", "x,y,z,heading,radius", "0,310,0,0,4", "0,320,0,0,4", "0,330,0,0,4");

        // The other vehicle is 3 m from the spot at y 310, and the obstacle is about 1.73 m (√3)
        // from the spot at y 320. So only the spot at y 330 should get a park task.
        Start("car 0 0 0", "vehicle -3 310 0", "obstacle 1 321 1", "waypoint 0 300 0", "press F5");
        string printed = Run("move 0 321 0 5", "tick 100", "move 0 331 0 5", "tick 100", "tick 100");
        Assert.Equal(1, Count(printed, "TASK_VEHICLE_PARK(1, 2, 0, 330, 0, 0, 0, 1.2, True)"));
        Assert.DoesNotContain("TASK_VEHICLE_PARK(1, 2, 0, 320", printed);

        printed = Run("move 0 331.5 0 0.5", "tick 100");
        Assert.Contains("Parked. Auto-Drive disabled.", printed);
    }

    [Fact]
    public void SpeedOffsetRaisesTheCruiseSpeedButNeverUnderOneMph()
    {
        string printed = Start("car 0 0 0", "waypoint 0 300 0", "press F5", "press PageUp", "press PageUp", "tick 100");
        Assert.Contains("Base Speed: 30 mph | Offset: 2 mph => Final: 32 mph", printed);
        // Two PageUp presses add 2 mph: 32 × 0.44704 = 14.30528.
        Assert.Contains("SET_DRIVE_TASK_CRUISE_SPEED(1, 14.30528)", printed);

        for (int press = 0; press < 40; press++)
        {
            Run("press PageDown");
        }

        // Forty PageDown presses bring the offset to -38, so 30 - 38 = -8 mph. The speed stays at
        // 1 mph, which is 0.44704 m/s.
        Assert.Contains("SET_DRIVE_TASK_CRUISE_SPEED(1, 0.44704)", Run("tick 100"));
    }

    [Fact]
    public void ChasePrefersAVehicleWithABlipAndIsLostWhenNoneIsLeft()
    {
        // Handles: player car 2, the vehicle at y 20 is 3, and the vehicle at y 50 is 4 with its
        // blip 5. The farther, blipped vehicle is chosen. Removing a vehicle also removes its
        // blip, so after both removals no target is left.
        string printed = Start("car 0 0 0", "vehicle 0 20 0 3", "vehicle 0 50 0 10 blip 225", "press F6", "tick 100");
        Assert.Contains("Chase mode: target acquired.", printed);
        Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD(1, 2, 0, 50, 0, 20, ", printed);
        Assert.Contains("Chase target lost", Run("remove 4", "remove 3", "tick 100"));
    }

    [Fact]
    public void EvadeDrivesThreeHundredMetresAwayFromAWantedVehicle()
    {
        string printed = Start("car 0 0 0", "vehicle 0 50 0 0 wanted", "press F8", "tick 100");

        // The wanted vehicle is 50 m ahead on +y, so the target is 300 m the other way from the
        // player, at 0, -300.
        Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD(1, 2, 0, -300, 0, 60, ", printed);
        Assert.Contains("Evade disabled.", Run("press F8"));
    }

    [Fact]
    public void AutoWalkWalksToTheWaypointOnTheGroundUntilItIsNearOrInAVehicle()
    {
        string printed = Start("foot 0 0 0", "ground 5", "waypoint 10 0 50", "press F10", "tick 1000", "tick 1500");
        // The walk target keeps the waypoint's X and Y but takes the ground height 5 in place of
        // its Z of 50.
        Assert.Equal(2, Count(printed, "TASK_FOLLOW_NAV_MESH_TO_COORD(1, 10, 0, 5, "));

        // Moving to 9 0 5 puts the player 1 m from the target.
        Assert.Contains("Auto-Walk complete.", Run("move 9 0 5", "tick 100"));
        Assert.Contains("Entered vehicle. Auto-Walk disabled.", Run("press F10", "car 0 0 0", "tick 100"));
        Assert.Contains("Exit your vehicle to Auto-Walk.", Run("press F10"));
    }

    [Fact]
    public void WalkWanderIsReissuedEveryFiveSecondsUntilTurnedOff()
    {
        Assert.Contains("TASK_WANDER_STANDARD(1, 0, 0)", Start("foot 0 0 0", "press F12"));
        Assert.DoesNotContain("TASK_WANDER_STANDARD", Run("tick 4000"));
        // No wander call is made at 4000 ms but one is at 5500 ms, so the call is repeated once 5
        // s have passed.
        Assert.Contains("TASK_WANDER_STANDARD(1, 0, 0)", Run("tick 1500"));
        Assert.Contains("Walk wander disabled.", Run("press F12"));
    }

    [Fact]
    public void ControllerTogglesAModeWithTheModifierHeldOncePerCooldown()
    {
        // "tap" adds the control to Sim.JustPressed, which every tick clears after the scripts
        // run, so each tap counts for one frame only. Without FrontendLb held, nothing toggles.
        Assert.DoesNotContain("Auto-Drive", Start("car 0 0 0", "waypoint 0 300 0", "tap FrontendUp", "tick 1000"));
        Assert.Contains("Enabled (normal)", Run("hold control FrontendLb", "tap FrontendUp", "tick 1000"));
        // The mode turned on at 2000 ms. A tap at 2100 ms is ignored, but one at 2500 ms turns it
        // off, so the cooldown is longer than 100 ms and no more than 500 ms.
        Assert.DoesNotContain("Auto-Drive", Run("tap FrontendUp", "tick 100"));
        Assert.Contains("Disabled (normal)", Run("tap FrontendUp", "tick 400"));
    }
}
