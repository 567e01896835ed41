// Stand-in for ScriptHookVDotNet and the game: the small in-memory game world that the API answers
// from, set by the host and the tests. Nothing in it moves by itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public static class Sim
    {
        private static int nextHandle;

        public static TextWriter Out { get; set; } = Console.Out;

        public static List<Script> Scripts { get; } = new List<Script>();

        public static Ped PlayerPed { get; private set; }

        // Every vehicle in the world, the player's own among them.
        public static List<Vehicle> Vehicles { get; } = new List<Vehicle>();

        public static List<Blip> Blips { get; } = new List<Blip>();

        public static List<Vector3> Obstacles { get; } = new List<Vector3>();

        public static Vector3? Waypoint { get; set; }

        public static float GroundHeight { get; set; }

        public static int Time { get; private set; }

        public static HashSet<Keys> HeldKeys { get; } = new HashSet<Keys>();

        public static HashSet<Control> HeldControls { get; } = new HashSet<Control>();

        // Controls pressed since the last tick.
        public static HashSet<Control> JustPressed { get; } = new HashSet<Control>();

        static Sim()
        {
            Reset();
        }

        public static void Reset()
        {
            nextHandle = 1;
            Scripts.Clear();
            PlayerPed = new Ped(nextHandle++);
            Vehicles.Clear();
            Blips.Clear();
            Obstacles.Clear();
            Waypoint = null;
            GroundHeight = 0;
            Time = 0;
            HeldKeys.Clear();
            HeldControls.Clear();
            JustPressed.Clear();
        }

        public static Vehicle AddVehicle(Vector3 position, bool isHelicopter)
        {
            var vehicle = new Vehicle(nextHandle++, new Model(isHelicopter ? 2 : 1, isHelicopter)) { Position = position };
            Vehicles.Add(vehicle);
            return vehicle;
        }

        public static void RemoveVehicle(Vehicle vehicle)
        {
            Vehicles.Remove(vehicle);
            Blips.RemoveAll(blip => blip.Vehicle == vehicle);
        }

        // A blip at a place, or on a vehicle when one is given.
        public static Blip AddBlip(int sprite, Vector3 place, Vehicle vehicle = null)
        {
            var blip = new Blip(nextHandle++) { Sprite = sprite, Place = place, Vehicle = vehicle };
            Blips.Add(blip);
            return blip;
        }

        internal static Blip FindBlip(int handle) => Blips.FirstOrDefault(blip => blip.Handle == handle);

        // Advances the game clock and runs one frame of every script.
        public static void Tick(int milliseconds)
        {
            Time += milliseconds;
            foreach (Script script in Scripts)
            {
                script.RaiseTick();
            }

            JustPressed.Clear();
        }

        public static void PressKey(Keys key)
        {
            foreach (Script script in Scripts)
            {
                script.RaiseKeyDown(key);
            }
        }

        public static void Print(string line) => Out.WriteLine(line);

        public static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
