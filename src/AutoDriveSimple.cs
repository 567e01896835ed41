/*
 * Drives, flies or walks the player character toward a map waypoint or mission blip, and can also
 * chase or flee nearby vehicles, wander, and park at spots loaded from CSV, all by issuing native
 * tasks to the player ped. The constructor reads key and controller bindings from an INI file,
 * then loads road speed nodes and parking spots, and from then on everything runs from two
 * handlers. Key presses and controller input call Toggle methods, which set a group of shared mode
 * flags and issue the first task. OnTick reads those flags each frame: it reissues tasks, sets
 * cruise speed from the nearest road node, and ends a mode on arrival or when the target is lost.
 * Most toggles that start a mode clear the other modes' flags, and StopAutoDrive resets the
 * driving fields and clears all of the player's tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Windows.Forms;

/// <summary>
/// Runs as a script whose state lives entirely in instance fields, read and changed only from the
/// Tick and KeyDown handlers subscribed in the constructor.
/// </summary>
public class AutoDriveSimple : Script
{
    // Destination where the player wants to go
    private Vector3 destinationPosition;
    /// <summary>
    /// Relative path tried first by GetConfigPath, before the INI file next to the script assembly.
    /// </summary>
    private const string IniPath = "scripts/AutoDriver.ini";
    /// <summary>
    /// Expected rows are x,y,z,heading,radius. Blank rows and rows starting with "x" (headers) are
    /// skipped by LoadCarGenerators.
    /// </summary>
    private const string CarGenCsvPath = "scripts/cargens.csv";
    /// <summary>
    /// Expected rows are x,y,z,speed with speed 0 to 3. A row starting with "x" is treated as a
    /// header and skipped.
    /// </summary>
    private const string PathsCsvPath = "scripts/paths.csv";
    private const float CarGenHeadingOffsetDeg = 0.0f; // adjust if CarGens are 180° out of phase
    /// <summary>
    /// Passed unchanged as the mode argument of TASK_VEHICLE_PARK in ParkAt and ParkAtWithDriver.
    /// </summary>
    private const int ParkMode = 0;

    // Auto-Drive variables
    private bool isAutoDriving = false;
    /// <summary>
    /// Selects the aggressive flag set and the 44.7 base speed. It also tells the two drive toggles
    /// which mode is running: each toggle stops only its own mode and switches over from the other.
    /// </summary>
    private bool isAggressiveMode = false;
    /// <summary>
    /// When true, HandleAutoWalk runs every tick until the player is within 2 m of
    /// autoWalkDestination.
    /// </summary>
    private bool isAutoWalking = false;
    /// <summary>
    /// When true, HandleWalkWander reissues the on-foot wander task every 5 s.
    /// </summary>
    private bool isWalkWandering = false;

    
    // A list of "RoadNode" (position + speedValue)
    private List<RoadNode> roadSpeedData = new List<RoadNode>();
    /// <summary>
    /// Ground-aligned walk target; reset to Vector3.Zero whenever auto-walk stops.
    /// </summary>
    private Vector3 autoWalkDestination = Vector3.Zero;
    /// <summary>
    /// Game time in milliseconds of the last nav-mesh walk task; HandleAutoWalk reissues once more
    /// than 2000 ms have passed.
    /// </summary>
    private int lastAutoWalkCommandTime = 0;
    /// <summary>
    /// Movement speed argument given to TASK_FOLLOW_NAV_MESH_TO_COORD.
    /// </summary>
    private float autoWalkSpeed = 2.0f;
    /// <summary>
    /// Filled once at startup by LoadCarGenerators and only read afterwards.
    /// </summary>
    private List<CarGenSpot> carGenSpots = new List<CarGenSpot>();
    /// <summary>
    /// Parking spot chosen when a destination drive starts; while null, the drive simply ends 10 m
    /// from the destination.
    /// </summary>
    private CarGenSpot targetCarGenSpot = null;
    /// <summary>
    /// Once true, OnTick stops reissuing the drive task and only waits for the car to settle at
    /// targetCarGenSpot.
    /// </summary>
    private bool parkInitiated = false;

    // Chase mode: follow and get near a mission target vehicle
    private bool isChaseMode = false;
    /// <summary>
    /// Vehicle followed in chase mode; OnTick re-acquires one within 300 m if this reference is
    /// null or no longer exists.
    /// </summary>
    private Vehicle chaseTarget = null;

    /// <summary>
    /// Checked after chase mode in OnTick, so chase wins if both flags were somehow set.
    /// </summary>
    private bool isEvadeMode = false;

    /// <summary>
    /// Added to the road-node base speed, with no upper or lower bound of its own; the final speed
    /// is clamped to at least 1 mph. The normal and aggressive toggles reset it to 0.
    /// </summary>
    private int speedOffsetMph = 0; // manual adjustment
    /// <summary>
    /// Keyboard defaults; LoadConfig overwrites any binding named in the INI file.
    /// </summary>
    private Keys normalDriveKey = Keys.F5;
    private Keys chaseModeKey = Keys.F6;
    private Keys evadeModeKey = Keys.F8;
    private Keys aggressiveDriveKey = Keys.F7;
    private Keys speedIncKey = Keys.Prior;
    private Keys speedDecKey = Keys.Next;
    private Keys wanderModeKey = Keys.F9;
    private Keys autoWalkKey = Keys.F10;
    private Keys walkWanderKey = Keys.F12;
    /// <summary>
    /// Keys.None means no keyboard modifier is needed; any other key must be held for OnKeyDown to
    /// act.
    /// </summary>
    private Keys modifierKey = Keys.None;
    /// <summary>
    /// Must be held down for any controller binding in CheckControllerInputs to fire.
    /// </summary>
    private GTA.Control controllerModifierControl = GTA.Control.FrontendLb;
    private GTA.Control normalDriveControl = GTA.Control.FrontendUp;
    private GTA.Control aggressiveDriveControl = GTA.Control.FrontendRight;
    private GTA.Control chaseModeControl = GTA.Control.FrontendLeft;
    private GTA.Control evadeModeControl = GTA.Control.FrontendDown;
    private GTA.Control wanderModeControl = GTA.Control.FrontendY;
    private GTA.Control autoWalkControl = GTA.Control.FrontendX;
    private GTA.Control speedIncControl = GTA.Control.FrontendAccept;
    private GTA.Control speedDecControl = GTA.Control.FrontendCancel;
    /// <summary>
    /// Game time of the last accepted controller action, used for the 400 ms gate.
    /// </summary>
    private int lastControllerToggle = 0;
    private int lastWalkWanderCommandTime = 0;
    /// <summary>
    /// Game time of the last destination drive task; OnTick reissues the task after 3000 ms, and
    /// StopAutoDrive resets it to 0.
    /// </summary>
    private int lastDestinationDriveTaskTime = 0;
    private readonly Vector3 TeleportLocation = new Vector3(-24.19876f, -138.7482f, 57.05658f);
    private const float TeleportHeading = 181.54283f;
    
    /// <summary>
    /// Reads the configuration, subscribes the handlers, loads both CSV files and reports how much
    /// was loaded.
    /// </summary>
    public AutoDriveSimple()
    {
        // Bindings are read before anything else, so every later input check sees the configured
        // keys.
        LoadConfig();
        Tick += OnTick;
        KeyDown += OnKeyDown;

        // Load the CSV data at startup
        bool roadLoaded = LoadRoadSpeedData();
        bool carGensLoaded = LoadCarGenerators();
        ShowDataLoadSummary(roadLoaded, carGensLoaded);
    }

    /// <summary>
    /// A missing file leaves every default binding in place. Each remaining line is matched by
    /// case-insensitive prefix, the first matching branch wins, and lines matching no prefix are
    /// ignored.
    /// </summary>
    private void LoadConfig()
    {
        string configPath = GetConfigPath();

        if (!File.Exists(configPath))
        {
            return;
        }

        string[] lines = File.ReadAllLines(configPath);

        foreach (string rawLine in lines)
        {
            string trimmed = rawLine.Trim();

            if (string.IsNullOrEmpty(trimmed))
            {
                continue;
            }

            // Whole-line comments in any of three styles are skipped; inline comments after a
            // value are removed later by CleanValue.
            if (trimmed.StartsWith("#") || trimmed.StartsWith(";") || trimmed.StartsWith("//"))
            {
                continue;
            }

            if (trimmed.StartsWith("normal_drive_key", StringComparison.OrdinalIgnoreCase))
            {
                normalDriveKey = ParseKeyFromLine(trimmed, normalDriveKey);
            }
            else if (trimmed.StartsWith("chase_mode_key", StringComparison.OrdinalIgnoreCase) ||
                     trimmed.StartsWith("teleport_key", StringComparison.OrdinalIgnoreCase))
            {
                // A line with either prefix sets the chase key, so whichever of the two appears
                // later in the file wins.
                chaseModeKey = ParseKeyFromLine(trimmed, chaseModeKey);
            }
            else if (trimmed.StartsWith("evade_mode_key", StringComparison.OrdinalIgnoreCase))
            {
                evadeModeKey = ParseKeyFromLine(trimmed, evadeModeKey);
            }
            else if (trimmed.StartsWith("aggressive_drive_key", StringComparison.OrdinalIgnoreCase))
            {
                aggressiveDriveKey = ParseKeyFromLine(trimmed, aggressiveDriveKey);
            }
            else if (trimmed.StartsWith("speed_increase_key", StringComparison.OrdinalIgnoreCase))
            {
                speedIncKey = ParseKeyFromLine(trimmed, speedIncKey);
            }
            else if (trimmed.StartsWith("speed_decrease_key", StringComparison.OrdinalIgnoreCase))
            {
                speedDecKey = ParseKeyFromLine(trimmed, speedDecKey);
            }
            else if (trimmed.StartsWith("auto_walk_key", StringComparison.OrdinalIgnoreCase))
            {
                autoWalkKey = ParseKeyFromLine(trimmed, autoWalkKey);
            }
            else if (trimmed.StartsWith("controller_normal_drive", StringComparison.OrdinalIgnoreCase))
            {
                normalDriveControl = ParseControlFromLine(trimmed, normalDriveControl);
            }
            else if (trimmed.StartsWith("controller_aggressive_drive", StringComparison.OrdinalIgnoreCase))
            {
                aggressiveDriveControl = ParseControlFromLine(trimmed, aggressiveDriveControl);
            }
            else if (trimmed.StartsWith("controller_chase_mode", StringComparison.OrdinalIgnoreCase))
            {
                chaseModeControl = ParseControlFromLine(trimmed, chaseModeControl);
            }
            else if (trimmed.StartsWith("controller_evade_mode", StringComparison.OrdinalIgnoreCase))
            {
                evadeModeControl = ParseControlFromLine(trimmed, evadeModeControl);
            }
            else if (trimmed.StartsWith("controller_speed_increase", StringComparison.OrdinalIgnoreCase))
            {
                speedIncControl = ParseControlFromLine(trimmed, speedIncControl);
            }
            else if (trimmed.StartsWith("controller_speed_decrease", StringComparison.OrdinalIgnoreCase))
            {
                speedDecControl = ParseControlFromLine(trimmed, speedDecControl);
            }
            else if (trimmed.StartsWith("wander_mode_key", StringComparison.OrdinalIgnoreCase))
            {
                wanderModeKey = ParseKeyFromLine(trimmed, wanderModeKey);
            }
            else if (trimmed.StartsWith("walk_wander_key", StringComparison.OrdinalIgnoreCase))
            {
                walkWanderKey = ParseKeyFromLine(trimmed, walkWanderKey);
            }
            else if (trimmed.StartsWith("controller_modifier", StringComparison.OrdinalIgnoreCase))
            {
                // Matched by prefix like every other line, so a name such as
                // "controller_modifier_x" would also set the modifier control.
                controllerModifierControl = ParseControlFromLine(trimmed, controllerModifierControl);
            }
            else if (trimmed.StartsWith("controller_wander_mode", StringComparison.OrdinalIgnoreCase))
            {
                wanderModeControl = ParseControlFromLine(trimmed, wanderModeControl);
            }
            else if (trimmed.StartsWith("controller_auto_walk", StringComparison.OrdinalIgnoreCase))
            {
                autoWalkControl = ParseControlFromLine(trimmed, autoWalkControl);
            }
            else if (trimmed.StartsWith("modifier_key", StringComparison.OrdinalIgnoreCase))
            {
                // Checked last; "controller_modifier" lines never reach here because they start
                // with a different prefix.
                modifierKey = ParseKeyFromLine(trimmed, modifierKey);
            }
        }
    }

    /// <summary>
    /// Looks for the INI file relative to the working directory, then in the folder holding the
    /// script assembly, and otherwise returns the relative path. LoadConfig's existence check then
    /// ends loading with the defaults.
    /// </summary>
    private string GetConfigPath()
    {
        if (File.Exists(IniPath))
        {
            return IniPath;
        }

        // Location can be empty, which is why the directory is checked for emptiness before it is
        // combined with the file name.
        string assemblyPath = Path.GetDirectoryName(GetType().Assembly.Location);

        if (!string.IsNullOrEmpty(assemblyPath))
        {
            string alternate = Path.Combine(assemblyPath, "AutoDriver.ini");
            if (File.Exists(alternate))
            {
                return alternate;
            }
        }

        return IniPath;
    }

    /// <summary>
    /// Splits on '=' and uses only the text after the first '=', so "normal_drive_key = F3 # main"
    /// gives F3. A line without '=' or with an unparsable value returns defaultKey.
    /// </summary>
    private Keys ParseKeyFromLine(string line, Keys defaultKey)
    {
        string[] parts = line.Split(new[] { '=' });
        if (parts.Length < 2)
        {
            return defaultKey;
        }

        string value = CleanValue(parts[1]);

        try
        {
            // Parsing ignores case, and Enum.Parse also accepts a numeric string such as "116".
            return (Keys)Enum.Parse(typeof(Keys), value, true);
        }
        catch
        {
            return defaultKey;
        }
    }

    /// <summary>
    /// Same parsing as ParseKeyFromLine, but against the GTA.Control enum, with defaultControl on
    /// failure.
    /// </summary>
    private GTA.Control ParseControlFromLine(string line, GTA.Control defaultControl)
    {
        string[] parts = line.Split(new[] { '=' });
        if (parts.Length < 2)
        {
            return defaultControl;
        }

        string value = CleanValue(parts[1]);

        try
        {
            return (GTA.Control)Enum.Parse(typeof(GTA.Control), value, true);
        }
        catch
        {
            return defaultControl;
        }
    }

    /// <summary>
    /// Cuts the value at the first '#', then the first ';', then the first "//", trims whitespace,
    /// and finally strips surrounding double quotes. For example, "\"F11\" ; spare" becomes F11.
    /// Null or empty input gives an empty string, which then fails to parse and falls back to the
    /// default.
    /// </summary>
    private string CleanValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        int commentIndex = value.IndexOf('#');
        if (commentIndex >= 0)
        {
            value = value.Substring(0, commentIndex);
        }

        commentIndex = value.IndexOf(';');
        if (commentIndex >= 0)
        {
            value = value.Substring(0, commentIndex);
        }

        commentIndex = value.IndexOf("//", StringComparison.Ordinal);
        if (commentIndex >= 0)
        {
            value = value.Substring(0, commentIndex);
        }

        return value.Trim().Trim('"');
    }

    /// <summary>
    /// Gates keyboard actions only; controller input is gated separately by
    /// controllerModifierControl.
    /// </summary>
    private bool IsModifierActive()
    {
        if (modifierKey == Keys.None)
        {
            return true;
        }

        return Game.IsKeyPressed(modifierKey);
    }

    /// <summary>
    /// Shows one 5-second subtitle, using the list counts when loading succeeded and fixed text
    /// otherwise.
    /// </summary>
    private void ShowDataLoadSummary(bool roadLoaded, bool carGensLoaded)
    {
        string roadInfo = roadLoaded ? $"{roadSpeedData.Count} road nodes" : "no road data";
        string carGenInfo = carGensLoaded ? $"{carGenSpots.Count} parking spots" : "no parking spots";
        GTA.UI.Screen.ShowSubtitle($"Loaded: {roadInfo} | {carGenInfo}", 5000);
    }

    /// <summary>
    /// Reads one spot per row. The first four fields must parse with the invariant culture or the
    /// row is dropped, and any fields after the fifth are ignored. Returns true when at least one
    /// spot is stored.
    /// </summary>
    private bool LoadCarGenerators()
    {
        if (!File.Exists(CarGenCsvPath))
        {
            return false;
        }

        string[] lines = File.ReadAllLines(CarGenCsvPath);
        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            if (string.IsNullOrEmpty(line))
            {
                continue;
            }
            // Any row starting with "x" is taken for a header, whatever the rest of the row holds.
            if (line.StartsWith("x", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string[] parts = line.Split(',');
            if (parts.Length < 5)
            {
                continue;
            }

            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
            {
                continue;
            }
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                continue;
            }
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                continue;
            }
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float heading))
            {
                continue;
            }
            // An unparsable radius keeps the row and uses 4 m instead of dropping the spot.
            if (!float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
            {
                radius = 4.0f; // fallback
            }

            // A single wrap brings headings from -360 up to 720 into 0 to 360, for example -90
            // becomes 270 and 400 becomes 40.
            if (heading < 0f)
            {
                heading += 360f;
            }
            if (heading >= 360f)
            {
                heading -= 360f;
            }
            // The 1 m floor keeps the park thresholds usable: with radius 1, OnTick's finish
            // distance is 0.5 m and ParkAt's stop range is 0.3 m.
            if (radius < 1.0f)
            {
                radius = 1.0f;
            }

            carGenSpots.Add(new CarGenSpot
            {
                Position = new Vector3(x, y, z),
                Heading = heading,
                Radius = radius
            });
        }

        return carGenSpots.Count > 0;
    }

    /// <summary>
    /// Loads speed data from paths.csv file.
    /// CSV format: x,y,z,speed (where speed is 0, 1, 2, or 3)
    /// </summary>
    private bool LoadRoadSpeedData()
    {
        // Clearing first means a repeated load replaces the nodes rather than appending
        // duplicates.
        roadSpeedData.Clear();

        return LoadRoadSpeedCsv(PathsCsvPath);
    }

    /// <summary>
    /// Loads road speed data from the specified CSV file.
    /// </summary>
    private bool LoadRoadSpeedCsv(string filePath)
    {
        if (!File.Exists(filePath))
        {
            // Not an error if a particular CSV doesn't exist, just skip
            return false;
        }

        try
        {
            // ReadLines streams the file, so an I/O error partway through lands in the catch
            // below, and nodes added before the error stay in roadSpeedData.
            foreach (var line in File.ReadLines(filePath))
            {
                if (string.IsNullOrWhiteSpace(line)) 
                    continue;

                // Skip lines that start with 'x' (these appear to be headers or comment lines)
                if (line.StartsWith("x", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Split by comma
                string[] parts = line.Split(',');

                if (parts.Length < 4)
                {
                    // Not enough parts to parse properly: x,y,z,speed
                    continue;
                }

                // Parse the floats. 
                // Note the invariance culture to handle decimal points consistently:
                if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float xVal)) continue;
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float yVal)) continue;
                if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float zVal)) continue;

                // Parse the speed value (should be 0, 1, 2 or 3)
                if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int speedValue))
                    speedValue = 1; // fallback

                // Add to our roadSpeedData
                roadSpeedData.Add(new RoadNode
                {
                    Position = new Vector3(xVal, yVal, zVal),
                    SpeedValue = speedValue
                });
            }

            // Successfully loaded if we read at least one valid row
            if (roadSpeedData.Count > 0)
            {
                // True only when at least one row parsed; a file with only headers or bad rows
                // returns false.
                return true;
            }
        }
        catch
        {
            // If there's an error, fallback to default
            return false;
        }

        // Fallback if file was not found or no valid rows parsed
        return false;
    }

    /// <summary>
    /// Handles user key presses for the configured drive, chase, evade, wander, walk and speed keys.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // With a modifier configured and not held, every binding is ignored. Only the first
        // matching branch runs, so a key bound to two actions triggers only the one checked
        // earlier, with chase checked first.
        if (!IsModifierActive())
        {
            return;
        }

        if (e.KeyCode == chaseModeKey)
        {
            ToggleChaseMode();
        }
        else if (e.KeyCode == evadeModeKey)
        {
            ToggleEvadeMode();
        }
        else if (e.KeyCode == normalDriveKey)
        {
            ToggleNormalDrive();
        }
        else if (e.KeyCode == aggressiveDriveKey)
        {
            ToggleAggressiveDrive();
        }
        else if (e.KeyCode == speedIncKey)
        {
            // The new offset reaches the vehicle on the next tick through AdjustVehicleSpeed; the
            // subtitle only previews it.
            speedOffsetMph++;
            ShowCurrentSpeedInfo();
        }
        else if (e.KeyCode == speedDecKey)
        {
            speedOffsetMph--;
            ShowCurrentSpeedInfo();
        }
        else if (e.KeyCode == wanderModeKey)
        {
            ToggleWanderMode();
        }
        else if (e.KeyCode == autoWalkKey)
        {
            ToggleAutoWalk();
        }
        else if (e.KeyCode == walkWanderKey)
        {
            ToggleWalkWander();
        }
    }

    /// <summary>
    /// Called at the start of every tick. At most one controller action is accepted per 400 ms,
    /// only while the modifier control is held, and only the first just-pressed control in the
    /// chain below acts.
    /// </summary>
    private void CheckControllerInputs()
    {
        int now = Game.GameTime;
        int minDelay = 400;

        // For example, after an action at game time 10000, nothing is accepted until 10400.
        if (now - lastControllerToggle < minDelay)
        {
            return;
        }

        if (!Game.IsControlPressed(controllerModifierControl))
        {
            return;
        }

        // The 400 ms gate comes before the modifier check, so a press during the gate is dropped
        // rather than queued.
        if (Game.IsControlJustPressed(normalDriveControl))
        {
            lastControllerToggle = now;
            ToggleNormalDrive();
        }
        else if (Game.IsControlJustPressed(aggressiveDriveControl))
        {
            lastControllerToggle = now;
            ToggleAggressiveDrive();
        }
        else if (Game.IsControlJustPressed(chaseModeControl))
        {
            lastControllerToggle = now;
            ToggleChaseMode();
        }
        else if (Game.IsControlJustPressed(evadeModeControl))
        {
            lastControllerToggle = now;
            ToggleEvadeMode();
        }
        else if (Game.IsControlJustPressed(speedIncControl))
        {
            lastControllerToggle = now;
            speedOffsetMph++;
            ShowCurrentSpeedInfo();
        }
        else if (Game.IsControlJustPressed(speedDecControl))
        {
            lastControllerToggle = now;
            speedOffsetMph--;
            ShowCurrentSpeedInfo();
        }
        else if (Game.IsControlJustPressed(wanderModeControl))
        {
            lastControllerToggle = now;
            ToggleWanderMode();
        }
        else if (Game.IsControlJustPressed(autoWalkControl))
        {
            lastControllerToggle = now;
            ToggleAutoWalk();
        }
    }

    /// <summary>
    /// Enables/disables normal auto-drive towards the waypoint or mission objective.
    /// </summary>
    private void ToggleNormalDrive()
    {
        // Only a running normal drive is stopped. In any other state, including aggressive, chase,
        // evade or vehicle wander, a new normal drive starts. Wander leaves isAggressiveMode false
        // with isAutoDriving true, so pressing this key during wander stops it.
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle == null)
        {
            GTA.UI.Screen.ShowSubtitle("You must be in a vehicle to use Auto-Drive.", 3000);
            return;
        }

        if (isAutoDriving && !isAggressiveMode)
        {
            isAutoDriving = false;
            GTA.UI.Screen.ShowSubtitle("Auto-Drive: Disabled (normal)", 3000);

            StopAutoDrive(vehicle);
        }
        else
        {

            // Start normal auto-drive
            isAutoDriving = true;
            isAggressiveMode = false;   // normal mode
            // Each new drive starts from the plain road-node speeds.
            speedOffsetMph = 0; // reset offset
            parkInitiated = false;
            targetCarGenSpot = null;
            isChaseMode = false;
            isEvadeMode = false;
            chaseTarget = null;

            // A map waypoint takes priority over mission blips.
            if (Game.IsWaypointActive)
            {
                destinationPosition = World.WaypointPosition;
            }
            else
            {
                destinationPosition = GetMissionObjectivePosition();
                // Vector3.Zero means no objective was found, so the mode is reverted and OnTick
                // keeps idling.
                if (destinationPosition == Vector3.Zero)
                {
                    isAutoDriving = false; // revert
                    GTA.UI.Screen.ShowSubtitle("Please set a waypoint or mission objective.", 3000);
                    return;
                }
            }

            // Looks within 200 m of the destination, preferring the nearest clear spot; the result
            // is null when no spot lies in range.
            targetCarGenSpot = FindBestCarGen(destinationPosition, Game.Player.Character.CurrentVehicle, 200.0f);

            GTA.UI.Screen.ShowSubtitle("Auto-Drive: Enabled (normal)", 3000);

            // Calculate initial speed
            float speedMph = 33.5f;   // normal base
            float stopRange = 10f;    // normal
            VehicleDrivingFlags flags = GetNormalDrivingFlags();

            // Helicopters get a flight task 30 m above the waypoint only when a waypoint exists;
            // toward a mission blip they get the ordinary drive task.
            if (vehicle.Model.IsHelicopter && Game.IsWaypointActive)
            {
                FlyHeliTo(vehicle, World.WaypointPosition + new Vector3(0, 0, 30), speedMph, stopRange);
            }
            else
            {
                NativeDriveTo(vehicle, destinationPosition, speedMph, stopRange, flags);
                // Stamped so OnTick's 3-second reissue counts from this first task.
                lastDestinationDriveTaskTime = Game.GameTime;
            }
        }
    }

    /// <summary>
    /// Enables/disables aggressive auto-drive towards the waypoint or mission objective.
    /// </summary>
    private void ToggleAggressiveDrive()
    {
        // Mirror of ToggleNormalDrive with the aggressive flags and 44.7 base. It stops only a
        // running aggressive drive and otherwise starts or switches to aggressive, which also
        // covers chase and evade since both set isAggressiveMode.
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle == null)
        {
            GTA.UI.Screen.ShowSubtitle("You must be in a vehicle to use Auto-Drive.", 3000);
            return;
        }

        if (isAutoDriving && isAggressiveMode)
        {
            isAutoDriving = false;
            GTA.UI.Screen.ShowSubtitle("Auto-Drive: Disabled (aggressive)", 3000);

            StopAutoDrive(vehicle);
        }
        else
        {
            // Start aggressive auto-drive
            isAutoDriving = true;
            isAggressiveMode = true;
            speedOffsetMph = 0; // reset offset
            parkInitiated = false;
            targetCarGenSpot = null;
            isChaseMode = false;
            isEvadeMode = false;
            chaseTarget = null;

            if (Game.IsWaypointActive)
            {
                destinationPosition = World.WaypointPosition;
            }
            else
            {
                destinationPosition = GetMissionObjectivePosition();
                if (destinationPosition == Vector3.Zero)
                {
                    isAutoDriving = false;
                    // Both flags are reverted here, whereas the normal toggle only needs to clear
                    // isAutoDriving.
                    isAggressiveMode = false; // revert
                    GTA.UI.Screen.ShowSubtitle("Please set a waypoint or mission objective.", 3000);
                    return;
                }
            }

            targetCarGenSpot = FindBestCarGen(destinationPosition, Game.Player.Character.CurrentVehicle, 200.0f);

            GTA.UI.Screen.ShowSubtitle("Auto-Drive: Enabled (aggressive)", 3000);

            // Calculate initial speed
            float speedMph = 44.7f;    // highway-like base
            float stopRange = 10f;     // normal range
            VehicleDrivingFlags flags = GetAggressiveDrivingFlags();

            if (vehicle.Model.IsHelicopter && Game.IsWaypointActive)
            {
                FlyHeliTo(vehicle, World.WaypointPosition + new Vector3(0, 0, 30), speedMph, stopRange);
            }
            else
            {
                NativeDriveTo(vehicle, destinationPosition, speedMph, stopRange, flags);
                lastDestinationDriveTaskTime = Game.GameTime;
            }
        }
    }

    /// <summary>
    /// Uses the same value-to-mph table as AdjustVehicleSpeedForDriver, but only displays the
    /// result. For example, node value 2 with offset -5 shows 40 + -5 = 35 mph; out of a vehicle
    /// only the offset is shown.
    /// </summary>
    private void ShowCurrentSpeedInfo()
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle != null)
        {
            int nodeSpeedValue = GetSpeedValueForCurrentPosition(vehicle.Position);

            float baseSpeedMph = 30.0f;
            switch (nodeSpeedValue)
            {
                case 0: baseSpeedMph = 20.0f; break;
                case 1: baseSpeedMph = 30.0f; break;
                case 2: baseSpeedMph = 40.0f; break;
                case 3: baseSpeedMph = 60.0f; break;
            }

            float finalMph = baseSpeedMph + speedOffsetMph;
            // A node value outside 0 to 3 keeps the 30 mph preset above, matching the default case
            // used when actually driving.
            if (finalMph < 1f) finalMph = 1f;

            GTA.UI.Screen.ShowSubtitle($"Base Speed: {baseSpeedMph} mph | Offset: {speedOffsetMph} mph => Final: {finalMph} mph", 3000);
        }
        else
        {
            GTA.UI.Screen.ShowSubtitle($"Speed offset = {speedOffsetMph} mph", 3000);
        }
    }

    /// <summary>
    /// Toggles on-foot travel to the waypoint or mission blip. It refuses inside a vehicle and
    /// silently resets the walk state when the player is missing or dead.
    /// </summary>
    private void ToggleAutoWalk()
    {
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists() || player.IsDead)
        {
            StopAutoWalk(string.Empty);
            return;
        }

        if (player.IsInVehicle())
        {
            GTA.UI.Screen.ShowSubtitle("Exit your vehicle to Auto-Walk.", 3000);
            return;
        }

        if (isAutoWalking)
        {
            StopAutoWalk("Auto-Walk disabled.");
        }
        else
        {
            Vector3 destination = GetAutoWalkDestination();
            if (destination == Vector3.Zero)
            {
                GTA.UI.Screen.ShowSubtitle("Set a waypoint or mission objective for Auto-Walk.", 3000);
                return;
            }

            // Driving flags are cleared without calling StopAutoDrive, since the player is on foot
            // and StopWalkWander below clears the player's tasks anyway.
            isAutoDriving = false;
            isAggressiveMode = false;
            isChaseMode = false;
            isEvadeMode = false;
            parkInitiated = false;
            targetCarGenSpot = null;
            chaseTarget = null;
            // Walk wander is stopped before the new walk task is issued, so its ClearAll cannot
            // remove that task.
            StopWalkWander(string.Empty);

            autoWalkDestination = destination;
            isAutoWalking = true;
            IssueAutoWalkTask(player, autoWalkDestination);
            GTA.UI.Screen.ShowSubtitle("Auto-Walk enabled.", 3000);
        }
    }

    /// <summary>
    /// Waypoint first, then mission blip, each moved to ground height; Vector3.Zero signals that
    /// neither exists.
    /// </summary>
    private Vector3 GetAutoWalkDestination()
    {
        if (Game.IsWaypointActive)
        {
            return AlignPositionToGround(World.WaypointPosition);
        }

        Vector3 mission = GetMissionObjectivePosition();
        if (mission != Vector3.Zero)
        {
            return AlignPositionToGround(mission);
        }

        return Vector3.Zero;
    }

    /// <summary>
    /// Replaces Z with the ground height at X,Y, so the 2 m arrival check in HandleAutoWalk
    /// compares against ground level; a zero vector passes through unchanged so callers can still
    /// detect "none".
    /// </summary>
    private Vector3 AlignPositionToGround(Vector3 position)
    {
        if (position == Vector3.Zero)
        {
            return position;
        }

        float groundHeight = World.GetGroundHeight(position);
        position.Z = groundHeight;
        return position;
    }

    /// <summary>
    /// Ends the walk on death, on entering a vehicle, or within 2 m of the destination; otherwise
    /// it only refreshes the walk task.
    /// </summary>
    private void HandleAutoWalk()
    {
        if (!isAutoWalking)
        {
            return;
        }

        Ped player = Game.Player.Character;
        if (player == null || !player.Exists() || player.IsDead)
        {
            StopAutoWalk(string.Empty);
            return;
        }

        if (player.IsInVehicle())
        {
            StopAutoWalk("Entered vehicle. Auto-Walk disabled.");
            return;
        }

        float distance = player.Position.DistanceTo(autoWalkDestination);
        // 3D distance, so the destination's ground height has to be close to where the player
        // stands for this to trigger.
        if (distance <= 2f)
        {
            StopAutoWalk("Auto-Walk complete.");
            return;
        }

        // For example, with the last command at 5000 the task is reissued on the first tick after
        // 7000.
        int repeatInterval = 2000;
        if (Game.GameTime - lastAutoWalkCommandTime > repeatInterval)
        {
            IssueAutoWalkTask(player, autoWalkDestination);
        }
    }

    /// <summary>
    /// Records the time before issuing, so HandleAutoWalk's 2-second interval counts from every
    /// issue, including the first one in ToggleAutoWalk.
    /// </summary>
    private void IssueAutoWalkTask(Ped ped, Vector3 dest)
    {
        lastAutoWalkCommandTime = Game.GameTime;
        Function.Call(
            Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
            ped.Handle,
            dest.X,
            dest.Y,
            dest.Z,
            autoWalkSpeed,
            -1,
            0.25f,
            true,
            0f);
    }

    /// <summary>
    /// Resets all walk fields and clears every task on the player ped, not only the walk task. An
    /// empty message stops silently.
    /// </summary>
    private void StopAutoWalk(string message)
    {
        isAutoWalking = false;
        autoWalkDestination = Vector3.Zero;
        lastAutoWalkCommandTime = 0;

        Ped player = Game.Player.Character;
        if (player != null && player.Exists())
        {
            player.Task.ClearAll();
        }

        if (!string.IsNullOrEmpty(message))
        {
            GTA.UI.Screen.ShowSubtitle(message, 3000);
        }
    }
    /// <summary>
    /// Toggles on-foot wandering, and refuses inside a vehicle. Enabling it first stops auto-walk
    /// and clears every driving flag, so only one player task is active.
    /// </summary>
    private void ToggleWalkWander()
    {
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists() || player.IsDead)
        {
            return;
        }

        if (player.IsInVehicle())
        {
            GTA.UI.Screen.ShowSubtitle("Exit your vehicle to wander.", 3000);
            return;
        }

        if (isWalkWandering)
        {
            StopWalkWander("Walk wander disabled.");
        }
        else
        {
            // Passing an empty message keeps the only subtitle the "enabled" text below.
            StopAutoWalk(string.Empty);
            isAutoDriving = false;
            isAggressiveMode = false;
            isChaseMode = false;
            isEvadeMode = false;
            parkInitiated = false;
            targetCarGenSpot = null;
            chaseTarget = null;

            isWalkWandering = true;
            // Zeroed and then immediately restamped by IssueWalkWander when the ped is valid.
            lastWalkWanderCommandTime = 0;
            IssueWalkWander(player);
            GTA.UI.Screen.ShowSubtitle("Walk wander enabled.", 3000);
        }
    }

    /// <summary>
    /// Skips an invalid or dead ped without updating the timestamp, which leaves HandleWalkWander
    /// to stop the mode on its next check.
    /// </summary>
    private void IssueWalkWander(Ped ped)
    {
        if (ped == null || !ped.Exists() || ped.IsDead)
        {
            return;
        }

        lastWalkWanderCommandTime = Game.GameTime;
        Function.Call(Hash.TASK_WANDER_STANDARD, ped.Handle, 0, 0);
    }

    /// <summary>
    /// Stops silently on death or when the player gets into a vehicle; otherwise it reissues the
    /// wander task every 5 s.
    /// </summary>
    private void HandleWalkWander()
    {
        Ped player = Game.Player.Character;
        if (player == null || !player.Exists() || player.IsDead)
        {
            StopWalkWander(string.Empty);
            return;
        }

        if (player.IsInVehicle())
        {
            StopWalkWander(string.Empty);
            return;
        }

        // For example, with a task issued at 20000, the next one goes out after 25000.
        int repeatInterval = 5000;
        if (Game.GameTime - lastWalkWanderCommandTime > repeatInterval)
        {
            IssueWalkWander(player);
        }
    }

    /// <summary>
    /// Like StopAutoWalk, this clears every task on the player ped, which also ends any walk task.
    /// </summary>
    private void StopWalkWander(string message)
    {
        isWalkWandering = false;
        lastWalkWanderCommandTime = 0;

        Ped player = Game.Player.Character;
        if (player != null && player.Exists())
        {
            player.Task.ClearAll();
        }

        if (!string.IsNullOrEmpty(message))
        {
            GTA.UI.Screen.ShowSubtitle(message, 3000);
        }
    }

    /// <summary>
    /// Periodic update: if auto-drive is enabled, adjust speed based on the "current position" 
    /// vs. the nearest point in the CSV, and disable controls.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        // Controller bindings are read on every tick, even when no mode is active, because tick is
        // the only place they are polled.
        CheckControllerInputs();

        if (isAutoWalking)
        {
            HandleAutoWalk();
        }

        if (isWalkWandering)
        {
            HandleWalkWander();
        }

        // Everything below applies only to vehicle modes; on-foot modes were handled above.
        if (!isAutoDriving) return;

        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle == null)
        {
            // Player is not in a vehicle: disable
            GTA.UI.Screen.ShowSubtitle("Vehicle not found. Auto-Drive disabled.", 3000);
            // With isAutoDriving false, later ticks return at the check above until a toggle
            // starts a mode again.
            isAutoDriving = false;
            isAggressiveMode = false;
        }
        else
        {
            // Branch order sets precedence: chase, then evade, then a parking run, then the normal
            // destination drive, which wander also uses.
            if (isChaseMode)
            {
                // If we lost the target vehicle, stop chase
                if (chaseTarget == null || !chaseTarget.Exists())
                {
                    // Re-acquire on the fly (optional)
                    chaseTarget = FindMissionTargetVehicle(300.0f);

                    // Re-acquisition searches 300 m, wider than the 250 m used when chase is first
                    // enabled.
                    if (chaseTarget == null)
                    {
                        GTA.UI.Screen.ShowSubtitle("Chase target lost. Disabled.", 3000);
                        isChaseMode = false;
                        isAutoDriving = false;
                        StopAutoDrive(vehicle);
                        return;
                    }
                }

                // Disable player steering while we force-drive (optional)
                DisableVehicleControls();

                // Drive to target's current position (target may be moving)
                float speedMph = Math.Max(15f, chaseTarget.Speed + 10f);
                // Target speed is the chase target's speed plus 10, but at least 15: a target at
                // 20 gives 30, a parked one gives 15. The task is reissued every tick so it
                // follows the target's current position, stopping within 5 m.
                float stopRange = 5f;

                // The same flag set is used by evade mode below.
                VehicleDrivingFlags flags = (VehicleDrivingFlags)(
                    4 |
                    8 |
                    16 |
                    32 |
                    524288 |
                    1073741824);
                    
                NativeDriveTo(vehicle, chaseTarget.Position, speedMph, stopRange, flags);
            }
            else if (isEvadeMode)
            {
                // Controls are disabled before the task so the player cannot steer against it.
                DisableVehicleControls();

                // Run away: prefer direction away from nearest threat vehicle if we can find one.
                Vehicle threat = FindNearestThreatVehicle(200.0f);
                Vector3 forward;

                // The flee direction points from the threat to the player, flattened to the ground
                // plane; with no threat the car keeps its current heading.
                if (threat != null && threat.Exists())
                {
                    forward = Game.Player.Character.Position - threat.Position;
                    forward.Z = 0;
                }
                else
                {
                    forward = vehicle.ForwardVector;
                    forward.Z = 0;
                }

                // This guards Normalize against a zero vector, for example when the threat sits at
                // the player's exact position, by falling back to the +X axis.
                if (forward.LengthSquared() < 0.0001f) forward = new Vector3(1, 0, 0);
                forward.Normalize();

                // Recomputed every tick from the player's position, so the 300 m target keeps
                // moving ahead and evade continues until toggled off.
                Vector3 evadeTarget = Game.Player.Character.Position + (forward * 300.0f);

                float stopRange = 10f;
                float speedMph = 60f;

                VehicleDrivingFlags flags = (VehicleDrivingFlags)(
                    4 |
                    8 |
                    16 |
                    32 |
                    524288 |
                    1073741824);

                // Helicopters get a flight task 40 m above the flee point, again issued every
                // tick.
                if (vehicle.Model.IsHelicopter)
                {
                    FlyHeliTo(vehicle, evadeTarget + new Vector3(0, 0, 40f), speedMph, stopRange);
                }
                else
                {
                    NativeDriveTo(vehicle, evadeTarget, speedMph, stopRange, flags);
                }
            }
            else if (parkInitiated && targetCarGenSpot != null)
            {
                // Only waits for the park task issued earlier; nothing is reissued here.
                DisableVehicleControls();

                // Finishes within half the spot radius and below speed 0.6. For example, radius 4
                // needs the car within 2 m.
                float parkStopRange = targetCarGenSpot.Radius * 0.5f;
                float distanceToSpot = vehicle.Position.DistanceTo(targetCarGenSpot.Position);

                if (distanceToSpot <= parkStopRange && vehicle.Speed < 0.6f)
                {
                    isAutoDriving = false;
                    isAggressiveMode = false;
                    isChaseMode = false;
                    GTA.UI.Screen.ShowSubtitle("Parked. Auto-Drive disabled.", 3000);
                    StopAutoDrive(vehicle);
                }
            }
            else
            {
                // Normal (non-chase) driving to destination
                AdjustVehicleSpeed(vehicle);

                // DISABLE_CONTROL_ACTION lasts only one frame, so every driving branch repeats
                // this call each tick.
                DisableVehicleControls();

                // The drive task is reissued every 3 seconds so the vehicle keeps heading to the
                // stored destination even if the game drops or replaces the task; helicopters are
                // skipped because their heli mission was issued once at start, and wander because it
                // has no destination.
                if (!vehicle.Model.IsHelicopter && destinationPosition != Vector3.Zero && Game.GameTime - lastDestinationDriveTaskTime > 3000)
                {
                    // Reissues with the same base speed and flags that the starting toggle used;
                    // AdjustVehicleSpeed then sets the cruise speed from road nodes on later
                    // ticks.
                    float speedMph = isAggressiveMode ? 44.7f : 33.5f;
                    VehicleDrivingFlags flags = isAggressiveMode ? GetAggressiveDrivingFlags() : GetNormalDrivingFlags();
                    NativeDriveTo(vehicle, destinationPosition, speedMph, 10f, flags);
                    lastDestinationDriveTaskTime = Game.GameTime;
                }

                // The park check comes before the arrival check. With a spot of radius 4, the park
                // task takes over once the car is within 4 m of the spot.
                if (targetCarGenSpot != null)
                {
                    float approachRadius = targetCarGenSpot.Radius;
                    float distToSpot = vehicle.Position.DistanceTo(targetCarGenSpot.Position);

                    if (distToSpot <= approachRadius)
                    {
                        ParkAt(targetCarGenSpot, vehicle);
                        parkInitiated = true;
                        // Returning skips the arrival check this tick; from the next tick the
                        // parking branch takes over.
                        return;
                    }
                }

                // The 10 m arrival check runs after the parking check, so when a parking spot lies
                // within its radius the vehicle parks instead of stopping at the raw destination.
                // Helicopters hover 30 m above the waypoint, so only their ground distance counts.
                float distToDestination = vehicle.Model.IsHelicopter
                    ? vehicle.Position.DistanceTo2D(destinationPosition)
                    : vehicle.Position.DistanceTo(destinationPosition);
                // The zero check keeps wander, which has no destination, from ending here.
                if (destinationPosition != Vector3.Zero && distToDestination <= 10f)
                {
                    isAutoDriving = false;
                    isAggressiveMode = false;
                    GTA.UI.Screen.ShowSubtitle("Destination reached. Auto-Drive disabled.", 3000);
                    StopAutoDrive(vehicle);
                }
            }
        }
    }

    /// <summary>
    /// Stops auto-driving by clearing tasks and re-enabling controls.
    /// </summary>
    private void StopAutoDrive(Vehicle vehicle)
    {
        // Resets the chase, evade and parking fields; callers clear isAutoDriving and
        // isAggressiveMode themselves before calling.
        parkInitiated = false;
        isChaseMode = false;
        chaseTarget = null;
        isEvadeMode = false;
        targetCarGenSpot = null;
        lastDestinationDriveTaskTime = 0;
        // ClearAll ends whatever drive, park or flight task the player ped holds, which hands
        // control back once controls are no longer disabled each tick.
        Game.Player.Character.Task.ClearAll();
    }

    /// <summary>
    /// Disables common vehicle controls so the player can't override the auto-drive task.
    /// </summary>
    private void DisableVehicleControls()
    {
        // The first argument of DISABLE_CONTROL_ACTION is the control group, which is 0 here. The
        // list includes exit, aim and attack, so the player cannot leave or fire from the vehicle
        // while a mode runs.
        int playerIndex = 0;
        GTA.Control[] driveControls = new GTA.Control[]
        {
            GTA.Control.VehicleAccelerate,
            GTA.Control.VehicleBrake,
            GTA.Control.VehicleMoveLeft,
            GTA.Control.VehicleMoveRight,
            GTA.Control.VehicleHandbrake,
            GTA.Control.VehicleExit,
            GTA.Control.VehicleDuck,
            GTA.Control.VehicleAim,
            GTA.Control.VehicleAttack,
            GTA.Control.VehicleAttack2
        };

        foreach (var ctrl in driveControls)
        {
            Function.Call(Hash.DISABLE_CONTROL_ACTION, playerIndex, (int)ctrl, true);
        }
    }

    /// <summary>
    /// Adjusts the vehicle's max speed based on the nearest speed zone point.
    /// </summary>
    private void AdjustVehicleSpeed(Vehicle vehicle)
    {
        // The player ped is always the driver in this script.
        AdjustVehicleSpeedForDriver(Game.Player.Character, vehicle);
    }

    /// <summary>
    /// Maps the nearest node's speed value to mph (0 is 20, 1 is 30, 2 is 40, 3 is 60, and any
    /// other value is 30), adds the manual offset, clamps to at least 1 mph, and sets that as the
    /// drive task's cruise speed in metres per second. Invalid driver or vehicle does nothing.
    /// </summary>
    private void AdjustVehicleSpeedForDriver(Ped driver, Vehicle vehicle)
    {
        if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
        {
            return;
        }

        int speedValue = GetSpeedValueForCurrentPosition(vehicle.Position);

        float mph = 30f;
        switch (speedValue)
        {
            case 0:  mph = 20f; break;
            case 1:  mph = 30f; break;
            case 2:  mph = 40f; break;
            case 3:  mph = 60f; break;
            default: mph = 30f; break;
        }

        // For example, value 0 with offset -25 gives -5, which is clamped to 1 mph.
        float finalMph = mph + speedOffsetMph;
        if (finalMph < 1f) finalMph = 1f;

        // 1 mph is exactly 0.44704 m/s, so 40 mph becomes about 17.88 m/s.
        float mps = finalMph * 0.44704f;
        Function.Call(Hash.SET_DRIVE_TASK_CRUISE_SPEED, driver.Handle, mps);
    }

    /// <summary>
    /// Returns the speed value (0..3) for the nearest path node in 'roadSpeedData'.
    /// Default = 1 if no data found.
    /// </summary>
    private int GetSpeedValueForCurrentPosition(Vector3 currentPosition)
    {
        // Scans every node on each call, a linear cost per tick. On equal distances the node seen
        // first wins; an empty list leaves closest at MaxValue, so the result is 1.
        float closest = float.MaxValue;
        int bestSpeedVal = 1;

        foreach (var node in roadSpeedData)
        {
            float dist = currentPosition.DistanceTo(node.Position);
            if (dist < closest)
            {
                closest = dist;
                bestSpeedVal = node.SpeedValue;
            }
        }

        // If we are not near any node (like > 100m), use default = 1 (30 mph)
        if (closest > 100f)
        {
            // Beyond 100 m from every node, the nearest value is ignored and 1 (30 mph) is used.
            bestSpeedVal = 1;
        }

        return bestSpeedVal;
    }

    /// <summary>
    /// Returns the spot strictly closer than maxDistance with the smallest distance, or null if
    /// none is closer.
    /// </summary>
    private CarGenSpot FindNearestCarGen(Vector3 target, float maxDistance)
    {
        if (carGenSpots.Count == 0)
        {
            return null;
        }

        CarGenSpot best = null;
        float bestDist = maxDistance;

        foreach (CarGenSpot spot in carGenSpots)
        {
            float dist = target.DistanceTo(spot.Position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = spot;
            }
        }

        return best;
    }

    // Prefer nearest carsgen to target that is currently clear.
    private CarGenSpot FindBestCarGen(Vector3 target, Vehicle self, float maxDistance)
    {
        if (carGenSpots.Count == 0)
            return null;

        // Candidates include spots at exactly maxDistance.
        List<CarGenSpot> validCandidates = new List<CarGenSpot>();

        // Validate all spots within maxDistance
        foreach (var spot in carGenSpots)
        {
            float dist = target.DistanceTo(spot.Position);
            if (dist <= maxDistance)
            {
                validCandidates.Add(spot);
            }
        }

        // With no spot in range, the drive ends at the destination without parking.
        if (validCandidates.Count == 0)
            return null;

        // Sort by proximity
        validCandidates.Sort((left, right) =>
            target.DistanceTo(left.Position).CompareTo(target.DistanceTo(right.Position)));

        // Pick the first clear spot
        foreach (var spot in validCandidates)
        {
            // The clearance check, which includes a raycast, runs in order of distance and stops
            // at the first clear spot; if none is clear, the nearest candidate is used anyway.
            if (IsSpotClear(spot, self))
            {
                return spot;
            }
        }

        // If none are "clear", fallback
        return validCandidates[0];
    }

    /// <summary>
    /// A spot counts as clear when no other vehicle is within clearRadius of it and a 4 m ray along
    /// the parking heading, cast from 1.5 m up, hits no map geometry, object or vehicle other than
    /// self.
    /// </summary>
    private bool IsSpotClear(CarGenSpot spot, Vehicle self)
    {
        // ---- 1. Vehicle clearance check ----
        float clearRadius = Math.Max(4.0f, spot.Radius + 3.0f);

        // Nearby vehicles are gathered within 30 m of the spot.
        Vehicle[] nearbyVehs = World.GetNearbyVehicles(spot.Position, 30.0f);

        // clearRadius is the larger of 4 and radius plus 3: radius 4 gives 7 m, and radius 1 (the
        // loading minimum) gives 4 m. Vehicles come from a 30 m search, so radii above 27 cannot
        // see beyond it.
        foreach (Vehicle veh in nearbyVehs)
        {
            // The player's own vehicle never blocks a spot; self must be non-null here because its
            // Handle is read.
            if (veh == null || !veh.Exists() || veh.Handle == self.Handle)
                continue;

            float d = veh.Position.DistanceTo(spot.Position);
            if (d < clearRadius)
            {
                return false; // spot is blocked by another vehicle
            }
        }

        // ---- 2. Obstacle check (walls, buildings, objects) ----
        // Cast a ray in the direction the car will face after parking.
        Vector3 rayOrigin = spot.Position + new Vector3(0, 0, 1.5f);  // raised slightly
        // Game headings start at north (+Y) and turn counterclockwise, e.g. heading 90 gives
        // (-1,0,0).
        float headingRad = spot.Heading * ((float)Math.PI / 180f);
        Vector3 parkDir = new Vector3(
            -(float)Math.Sin(headingRad),
            (float)Math.Cos(headingRad),
            0);

        float rayLength = 4.0f; // must be clear far enough to fit the car
        Vector3 rayEnd = rayOrigin + (parkDir * rayLength);

        // Flags: check vehicles + map objects
        RaycastResult ray = World.Raycast(
            rayOrigin,
            rayEnd,
            IntersectFlags.Map |
            IntersectFlags.Objects |
            IntersectFlags.Vehicles,
            self);

        // Any hit, even a small object, marks the spot as blocked.
        if (ray.DidHit)
        {
            return false; // obstacle in the path
        }

        return true;
    }


    /// <summary>
    /// Makes the player park the vehicle at the spot, facing the spot heading.
    /// </summary>
    private void ParkAt(CarGenSpot spot, Vehicle vehicle)
    {
        // The stop range is 30% of the radius with a 0.1 floor, so radius 4 gives 1.2 m, tighter
        // than OnTick's finish check of 2 m.
        float stopRange = Math.Max(0.1f, spot.Radius * 0.3f);
        float headingDeg = spot.Heading + CarGenHeadingOffsetDeg;
        // One wrap each way is enough because the stored heading is already in 0 to 360 and the
        // offset is small.
        if (headingDeg >= 360f) headingDeg -= 360f;
        if (headingDeg < 0f) headingDeg += 360f;

        // The task is given to the player ped as driver; ParkAtWithDriver makes the same call for
        // any ped.
        Function.Call(
            Hash.TASK_VEHICLE_PARK,
            Game.Player.Character.Handle,
            vehicle.Handle,
            GetParkPosition(spot).X,
            GetParkPosition(spot).Y,
            GetParkPosition(spot).Z,
            headingDeg,
            ParkMode,
            stopRange,
            true);
    }
    /// <summary>
    /// Same parking call as ParkAt, but for an arbitrary driver, and it returns without issuing
    /// anything if the driver, vehicle or spot is missing.
    /// </summary>
    private void ParkAtWithDriver(CarGenSpot spot, Vehicle vehicle, Ped driver)
    {
        if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists() || spot == null)
        {
            return;
        }

        float stopRange = Math.Max(0.1f, spot.Radius * 0.3f);
        float headingDeg = spot.Heading + CarGenHeadingOffsetDeg;
        if (headingDeg >= 360f) headingDeg -= 360f;
        if (headingDeg < 0f) headingDeg += 360f;

        Function.Call(
            Hash.TASK_VEHICLE_PARK,
            driver.Handle,
            vehicle.Handle,
            GetParkPosition(spot).X,
            GetParkPosition(spot).Y,
            GetParkPosition(spot).Z,
            headingDeg,
            ParkMode,
            stopRange,
            true);
    }
    /// <summary>
    /// Parks at the spot's stored position as is.
    /// </summary>
    private Vector3 GetParkPosition(CarGenSpot spot)
    {
        return spot.Position;
    }

    private void ReportParkingResult(Vehicle veh, CarGenSpot spot)
    {
        if (veh == null || spot == null)
        {
            return;
        }
    }


    /// <summary>
    /// Loops until the value lies in 0 to 360: -450 becomes 270, and 725 becomes 5.
    /// </summary>
    private float NormalizeHeading(float h)
    {
        while (h < 0f) h += 360f;
        while (h >= 360f) h -= 360f;
        return h;
    }

    /// <summary>
    /// Brings an angle difference into -180 to 180: 270 becomes -90 and -190 becomes 170. Exactly
    /// 180 and -180 are both kept as they are.
    /// </summary>
    private float NormalizeDelta(float d)
    {
        while (d > 180f) d -= 360f;
        while (d < -180f) d += 360f;
        return d;
    }

    /// <summary>
    /// Attempts to find a mission objective via the map (common blip sprites).
    /// Returns Vector3.Zero if not found.
    /// </summary>
    private Vector3 GetMissionObjectivePosition()
    {
        // Sprites are tried in array order and the first existing blip wins, so earlier IDs take
        // priority over later ones.
        int[] missionBlipSprites = { 1, 58, 77, 350, 351, 432 };

        foreach (int spriteID in missionBlipSprites)
        {
            Blip missionBlip = GetFirstBlipOfType(spriteID);
            if (missionBlip != null && missionBlip.Exists())
            {
                return missionBlip.Position;
            }
        }
        return Vector3.Zero;
    }

    /// <summary>
    /// Walks the game's blip list for one sprite and returns the first blip whose sprite matches,
    /// or null once the iteration reaches a blip that does not exist.
    /// </summary>
    private Blip GetFirstBlipOfType(int blipSprite)
    {
        int blipID = Function.Call<int>(Hash.GET_FIRST_BLIP_INFO_ID, blipSprite);

        while (Function.Call<bool>(Hash.DOES_BLIP_EXIST, blipID))
        {
            int foundSprite = Function.Call<int>(Hash.GET_BLIP_SPRITE, blipID);
            if (foundSprite == blipSprite)
            {
                return new Blip(blipID);
            }

            // Advances the game's internal iterator for this sprite; the loop ends when it yields
            // a nonexistent blip.
            blipID = Function.Call<int>(Hash.GET_NEXT_BLIP_INFO_ID, blipSprite);
        }

        return null;
    }

    /// <summary>
    /// The normal set contains bits 2 and 128 where the aggressive set has 4 and 16. The other bits
    /// are shared by both.
    /// </summary>
    private VehicleDrivingFlags GetNormalDrivingFlags()
    {
        return (VehicleDrivingFlags)(
            1 |
            2 |
            8 |
            32 |
            128 |
            256 |
            262144 |
            524288 |
            1073741824
        );
    }

    private VehicleDrivingFlags GetAggressiveDrivingFlags()
    {
        return (VehicleDrivingFlags)(
            1 |
            4 |
            8 |
            16 |
            32 |
            256 |
            262144 |
            524288 |
            1073741824
        );
    }

    /// <summary>
    /// Drives the player ped to dest with the vehicle's own model hash. The speed is passed as
    /// given, with no mph conversion, and AdjustVehicleSpeed later overrides the cruise speed in
    /// the normal branch.
    /// </summary>
    private void NativeDriveTo(Vehicle vehicle, Vector3 dest, float speed, float stopRange, VehicleDrivingFlags flags)
    {
        Function.Call(
            Hash.TASK_VEHICLE_DRIVE_TO_COORD,
            Game.Player.Character.Handle,
            vehicle.Handle,
            dest.X, dest.Y, dest.Z,
            speed,
            1,
            vehicle.Model.Hash,
            (int)flags,
            stopRange,
            1f,
            true);
    }

    /// <summary>
    /// Issues a helicopter mission for the player ped toward dest. The speed and stop range are
    /// passed unchanged, and the remaining arguments are fixed.
    /// </summary>
    private void FlyHeliTo(Vehicle vehicle, Vector3 dest, float speed, float stopRange)
    {
        Function.Call(
            Hash.TASK_HELI_MISSION,
            Game.Player.Character.Handle,
            vehicle.Handle,
            0, 0,
            dest.X, dest.Y, dest.Z,
            4,
            speed,
            stopRange,
            0.0f,
            20f, 20f, 0.0f, 0.0f
        );
    }

    /// <summary>
    /// Picks a chase target among vehicles within maxDistance of the player, excluding the player's
    /// own. A vehicle with a blip outranks all others; among equals, the one nearest the mission
    /// objective wins, or the one nearest the player when there is no objective.
    /// </summary>
    private Vehicle FindMissionTargetVehicle(float maxDistance)
    {
        // Prefer a vehicle near the mission objective (if available)
        Vector3 objective = GetMissionObjectivePosition();

        Vehicle best = null;
        // Starting the score at maxDistance means a blip-less vehicle must be nearer than
        // maxDistance to the objective; with an objective 500 m away and a 300 m search, only blip
        // vehicles can qualify.
        float bestScore = maxDistance;

        Vehicle[] nearby = World.GetNearbyVehicles(Game.Player.Character, maxDistance);

        // Prefer vehicles with a blip, then the one closest to the objective (or to the player if there is none).
        bool bestHasBlip = false;

        foreach (Vehicle veh in nearby)
        {
            if (veh == null || !veh.Exists() || (Game.Player.Character.CurrentVehicle != null && veh.Handle == Game.Player.Character.CurrentVehicle.Handle))
                continue;

            bool hasBlip = VehicleHasBlip(veh);
            float objectiveDist = (objective != Vector3.Zero) ? veh.Position.DistanceTo(objective) : veh.Position.DistanceTo(Game.Player.Character.Position);

            // A blip-marked vehicle outranks any vehicle without a blip
            if (hasBlip && !bestHasBlip)
            {
                // The first blip-marked vehicle is taken whatever its distance; later blip
                // vehicles must then beat its distance.
                best = veh;
                bestScore = objectiveDist;
                bestHasBlip = true;
            }
            else if (hasBlip == bestHasBlip && objectiveDist < bestScore)
            {
                best = veh;
                bestScore = objectiveDist;
                bestHasBlip = hasBlip;
            }
        }

        // If nothing was found, fall back to moving vehicles (speed >= 1)
        if (best == null)
        {
            // The second pass keeps the same distance limit and also requires a speed of at least
            // 1.
            foreach (Vehicle veh in nearby)
            {
                if (veh == null || !veh.Exists() || (Game.Player.Character.CurrentVehicle != null && veh.Handle == Game.Player.Character.CurrentVehicle.Handle))
                    continue;

                if (veh.Speed < 1.0f)
                    continue;

                float objectiveDist = (objective != Vector3.Zero) ? veh.Position.DistanceTo(objective) : veh.Position.DistanceTo(Game.Player.Character.Position);
                if (objectiveDist < bestScore)
                {
                    best = veh;
                    bestScore = objectiveDist;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// GET_BLIP_FROM_ENTITY gives a handle; existence of that handle decides the result.
    /// </summary>
    private bool VehicleHasBlip(Vehicle veh)
    {
        int blip = Function.Call<int>(Hash.GET_BLIP_FROM_ENTITY, veh.Handle);
        return Function.Call<bool>(Hash.DOES_BLIP_EXIST, blip);
    }

    /// <summary>
    /// Enabling needs a target within 250 m; if none is found, the subtitle is the only effect and
    /// all state is unchanged. Disabling also stops auto-drive entirely.
    /// </summary>
    private void ToggleChaseMode()
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle == null)
        {
            GTA.UI.Screen.ShowSubtitle("You must be in a vehicle to chase.", 3000);
            return;
        }

        if (isChaseMode)
        {
            // Disable chase
            isChaseMode = false;
            chaseTarget = null;
            isAutoDriving = false;
            GTA.UI.Screen.ShowSubtitle("Chase disabled.", 3000);

            StopAutoDrive(vehicle);
        }
        else
        {
            chaseTarget = FindMissionTargetVehicle(250.0f);

            if (chaseTarget == null)
            {
                GTA.UI.Screen.ShowSubtitle("No target vehicle found to chase.", 3000);
            }
            else
            {
                isChaseMode = true;
                // Chase sets the aggressive flag, so the aggressive drive key afterwards reads
                // chase as a running aggressive drive and stops it.
                isAggressiveMode = true;  // chase is aggressive
                isAutoDriving = true;

                // Clear destination-driving state
                parkInitiated = false;
                targetCarGenSpot = null;
                isEvadeMode = false;

                GTA.UI.Screen.ShowSubtitle("Chase mode: target acquired.", 3000);
            }

        }
    }

    /// <summary>
    /// Returns the vehicle nearest the player within maxDistance that is either flagged wanted or
    /// moving faster than 5, whatever its direction, excluding the player's own vehicle.
    /// </summary>
    private Vehicle FindNearestThreatVehicle(float maxDistance)
    {
        Vehicle[] nearby = World.GetNearbyVehicles(Game.Player.Character, maxDistance);

        Vehicle best = null;
        float bestDist = maxDistance;

        foreach (Vehicle veh in nearby)
        {
            if (veh == null || !veh.Exists() || (Game.Player.Character.CurrentVehicle != null && veh.Handle == Game.Player.Character.CurrentVehicle.Handle))
                continue;

            // Prefer wanted vehicles or vehicles moving toward the player
            bool wanted = Function.Call<bool>(Hash.IS_VEHICLE_WANTED, veh.Handle);
            // Speed alone counts; a fast vehicle driving away still qualifies as a threat.
            bool isMoving = veh.Speed > 5.0f;

            if (!wanted && !isMoving)
                continue;

            float dist = veh.Position.DistanceTo(Game.Player.Character.Position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = veh;
            }
        }

        return best;
    }
    /// <summary>
    /// Unlike chase, enabling evade needs no target and always succeeds inside a vehicle; OnTick
    /// looks for a threat on every tick.
    /// </summary>
    private void ToggleEvadeMode()
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle == null)
        {
            GTA.UI.Screen.ShowSubtitle("You must be in a vehicle to evade.", 3000);
            return;
        }

        if (isEvadeMode)
        {
            isEvadeMode = false;
            isAutoDriving = false;
            GTA.UI.Screen.ShowSubtitle("Evade disabled.", 3000);

            StopAutoDrive(vehicle);
        }
        else
        {
            isEvadeMode = true;
            isChaseMode = false;   // mutual exclusion
            chaseTarget = null;

            isAggressiveMode = true;
            isAutoDriving = true;

            parkInitiated = false;
            targetCarGenSpot = null;

            GTA.UI.Screen.ShowSubtitle("Evade mode enabled.", 3000);
        }
    }
    /// <summary>
    /// Always enables vehicle wander and never toggles it off; pressing the key again just reissues
    /// the wander task. The normal drive key stops it, as explained in ToggleNormalDrive.
    /// </summary>
    private void ToggleWanderMode()
    {
        Vehicle vehicle = Game.Player.Character.CurrentVehicle;
        if (vehicle == null)
        {
            GTA.UI.Screen.ShowSubtitle("You must be in a vehicle to wander.", 3000);
            return;
        }

        isChaseMode = false;
        isEvadeMode = false;
        chaseTarget = null;
        targetCarGenSpot = null;
        parkInitiated = false;

        // Wander has no destination, so OnTick's normal branch neither reissues a drive task nor
        // ends the mode on arrival.
        destinationPosition = Vector3.Zero;
        isAutoDriving = true;
        isAggressiveMode = false;

        GTA.UI.Screen.ShowSubtitle("Wander mode enabled.", 3000);

        float wanderSpeedMph = 30.0f;

        // The normal flag set without 262144 and with 16 added.
        VehicleDrivingFlags flags = (VehicleDrivingFlags)(
            1 |
            2 |
            8 |
            16 |
            32 |
            128 |
            256 |
            524288 |
            1073741824);

        // The wander task keeps its own speed until OnTick's normal branch calls
        // AdjustVehicleSpeed, which sets the cruise speed from road nodes from the next tick
        // onward.
        Function.Call(
            Hash.TASK_VEHICLE_DRIVE_WANDER,
            Game.Player.Character.Handle,
            vehicle.Handle,
            wanderSpeedMph,
            (int)flags
        );
    }
    /// <summary>
    /// Small helper for storing road speed data from the CSVs.
    /// </summary>
    private class RoadNode
    {
        public Vector3 Position { get; set; }
        /// <summary>
        /// Values outside 0 to 3 are stored unchanged and driven at 30 mph.
        /// </summary>
        public int SpeedValue { get; set; }  // 0,1,2,3
    }

    /// <summary>
    /// One parking spot from cargens.csv; the loader keeps Heading in 0 to 360 and Radius at 1 or
    /// more.
    /// </summary>
    private class CarGenSpot
    {
        public Vector3 Position { get; set; }
        public float Heading { get; set; }
        public float Radius { get; set; }
    }
}
