// Stand-in for ScriptHookVDotNet and the game: the API members that the script calls, answering
// from the small in-memory world in Sim.cs.
using System;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        protected Script()
        {
            Sim.Scripts.Add(this);
        }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);

        internal void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
    }

    public enum Control
    {
        FrontendAccept, FrontendCancel, FrontendDown, FrontendLb, FrontendLeft, FrontendRight, FrontendUp,
        FrontendX, FrontendY, VehicleAccelerate, VehicleAim, VehicleAttack, VehicleAttack2, VehicleBrake,
        VehicleDuck, VehicleExit, VehicleHandbrake, VehicleMoveLeft, VehicleMoveRight
    }

    [Flags]
    public enum IntersectFlags
    {
        Map = 1,
        Objects = 2,
        Vehicles = 4
    }

    [Flags]
    public enum VehicleDrivingFlags
    {
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();

        public static int GameTime => Sim.Time;

        public static bool IsWaypointActive => Sim.Waypoint != null;

        public static bool IsKeyPressed(Keys key) => Sim.HeldKeys.Contains(key);

        public static bool IsControlPressed(Control control) => Sim.HeldControls.Contains(control) || Sim.JustPressed.Contains(control);

        public static bool IsControlJustPressed(Control control) => Sim.JustPressed.Contains(control);
    }

    public sealed class Player
    {
        public Ped Character => Sim.PlayerPed;
    }

    public static class World
    {
        // How near the ray's segment a vehicle or an obstacle must be to be hit.
        private const float HitRadius = 2f;

        public static Vector3 WaypointPosition => Sim.Waypoint ?? Vector3.Zero;

        /// <summary>
        /// The position is ignored and the height set in Sim is returned, where the game gives the
        /// terrain height at that point.
        /// </summary>
        public static float GetGroundHeight(Vector3 position) => Sim.GroundHeight;

        public static Vehicle[] GetNearbyVehicles(Ped ped, float radius) => GetNearbyVehicles(ped.Position, radius);

        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius) =>
            Sim.Vehicles.Where(vehicle => vehicle.Position.DistanceTo(position) <= radius).ToArray();

        /// <summary>
        /// Only DidHit is set: it is true when an obstacle point or a vehicle position lies within
        /// 2 m of the segment, where the game tests collision shapes and reports what was hit.
        /// </summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options, Entity ignoreEntity)
        {
            bool hitsObstacle = (options & (IntersectFlags.Map | IntersectFlags.Objects)) != 0 &&
                                Sim.Obstacles.Any(obstacle => DistanceToSegment(obstacle, source, target) <= HitRadius);
            bool hitsVehicle = (options & IntersectFlags.Vehicles) != 0 &&
                               Sim.Vehicles.Any(vehicle => vehicle.Handle != ignoreEntity?.Handle &&
                                                           DistanceToSegment(vehicle.Position, source, target) <= HitRadius);
            return new RaycastResult(hitsObstacle || hitsVehicle);
        }

        private static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            Vector3 offset = point - start;
            float along = (offset.X * segment.X + offset.Y * segment.Y + offset.Z * segment.Z) / segment.LengthSquared();
            return point.DistanceTo(start + segment * System.Math.Max(0f, System.Math.Min(1f, along)));
        }
    }

    public struct RaycastResult
    {
        public RaycastResult(bool didHit)
        {
            DidHit = didHit;
        }

        public bool DidHit { get; }
    }

    public abstract class Entity
    {
        protected Entity(int handle)
        {
            Handle = handle;
        }

        public int Handle { get; }

        public virtual Vector3 Position { get; set; }

        public bool Exists() => this == Sim.PlayerPed || Sim.Vehicles.Contains(this);
    }

    public sealed class Ped : Entity
    {
        internal Ped(int handle) : base(handle)
        {
            Task = new PedTasks(this);
        }

        public Vehicle CurrentVehicle { get; set; }

        public bool IsDead { get; set; }

        public PedTasks Task { get; }

        // A ped in a vehicle is where the vehicle is.
        public override Vector3 Position
        {
            get => CurrentVehicle != null ? CurrentVehicle.Position : base.Position;
            set => base.Position = value;
        }

        public bool IsInVehicle() => CurrentVehicle != null;
    }

    public sealed class PedTasks
    {
        private readonly Ped ped;

        internal PedTasks(Ped ped)
        {
            this.ped = ped;
        }

        /// <summary>
        /// Only prints the call and leaves the ped's tasks as they were, where the game stops them.
        /// </summary>
        public void ClearAll() => Sim.Print($"Task.ClearAll({ped.Handle})");
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(int handle, Model model) : base(handle)
        {
            Model = model;
        }

        public Model Model { get; }

        public float Speed { get; set; }

        /// <summary>
        /// Fixed at (0, 1, 0) whatever the vehicle's heading, unlike the game.
        /// </summary>
        public Vector3 ForwardVector { get; } = new Vector3(0, 1, 0);

        public bool Wanted { get; set; }
    }

    public struct Model
    {
        public Model(int hash, bool isHelicopter)
        {
            Hash = hash;
            IsHelicopter = isHelicopter;
        }

        public int Hash { get; }

        public bool IsHelicopter { get; }
    }

    public sealed class Blip
    {
        public Blip(int handle)
        {
            Handle = handle;
        }

        public int Handle { get; }

        internal int Sprite { get; set; }

        internal Vector3 Place { get; set; }

        // A blip on a vehicle follows it.
        internal Vehicle Vehicle { get; set; }

        public Vector3 Position
        {
            get
            {
                Blip blip = Sim.FindBlip(Handle);
                return blip.Vehicle != null ? blip.Vehicle.Position : blip.Place;
            }
        }

        public bool Exists() => Sim.FindBlip(Handle) != null;
    }
}

namespace GTA.UI
{
    public static class Screen
    {
        /// <summary>
        /// Prints at once and ignores the duration, which the game uses as display time in
        /// milliseconds.
        /// </summary>
        public static void ShowSubtitle(string message, int duration) => Sim.Print("Subtitle: " + message);
    }
}
