// Stand-in for ScriptHookVDotNet and the game: the console host that does the game's part. It
// creates the scripts of the assembly named on its command line, then sets the world, presses keys
// and runs frames from standard input, one command a line (see README.md).
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            // Only the assembly named on the command line is loaded, unlike ScriptHookVDotNet,
            // which loads the script files of its scripts folder.
            foreach (Type type in Assembly.LoadFrom(args[0]).GetExportedTypes())
            {
                if (type.IsSubclassOf(typeof(Script)) && !type.IsAbstract)
                {
                    Activator.CreateInstance(type);
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Execute(line);
            }
        }

        public static void Execute(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }

            Sim.Print("> " + string.Join(" ", words));
            Action command;
            try
            {
                command = Parse(words);
            }
            catch (Exception error) when (error is FormatException || error is OverflowException)
            {
                Sim.Print("? skipped: " + error.Message);
                return;
            }

            command();
        }

        private static Action Parse(string[] words)
        {
            Ped player = Sim.PlayerPed;
            string name = words[0].ToLowerInvariant();
            switch (name)
            {
                case "foot":
                    Vector3 spot = Point(Count(words, 4, 4), 1);
                    return () => { player.CurrentVehicle = null; player.Position = spot; };
                case "car":
                case "heli":
                    Vector3 start = Point(Count(words, 4, 4), 1);
                    bool isHelicopter = name == "heli";
                    return () => player.CurrentVehicle = Sim.AddVehicle(start, isHelicopter);
                case "move":
                    Vector3 to = Point(Count(words, 4, 5), 1);
                    float speed = words.Length > 4 ? Number(words[4]) : 0f;
                    return () =>
                    {
                        if (player.CurrentVehicle != null)
                        {
                            player.CurrentVehicle.Position = to;
                            player.CurrentVehicle.Speed = speed;
                        }
                        else
                        {
                            player.Position = to;
                        }
                    };
                case "vehicle":
                    return AddVehicle(Count(words, 4, 8));
                case "remove":
                    int handle = (int)Number(Count(words, 2, 2)[1]);
                    Vehicle removed = Sim.Vehicles.Find(vehicle => vehicle.Handle == handle) ?? throw new FormatException($"no vehicle {handle}");
                    return () => Sim.RemoveVehicle(removed);
                case "blip":
                    int sprite = (int)Number(Count(words, 5, 5)[1]);
                    Vector3 place = Point(words, 2);
                    return () => Sim.Print($"blip {Sim.AddBlip(sprite, place).Handle}");
                case "waypoint":
                    if (words.Length == 2 && words[1] == "off")
                    {
                        return () => Sim.Waypoint = null;
                    }

                    Vector3 waypoint = Point(Count(words, 4, 4), 1);
                    return () => Sim.Waypoint = waypoint;
                case "ground":
                    float height = Number(Count(words, 2, 2)[1]);
                    return () => Sim.GroundHeight = height;
                case "obstacle":
                    Vector3 obstacle = Point(Count(words, 4, 4), 1);
                    return () => Sim.Obstacles.Add(obstacle);
                case "hold":
                case "release":
                    return Hold(Count(words, 3, 3), name == "hold");
                case "press":
                    Keys key = Name<Keys>(Count(words, 2, 2)[1]);
                    return () => Sim.PressKey(key);
                case "tap":
                    Control control = Name<Control>(Count(words, 2, 2)[1]);
                    return () => Sim.JustPressed.Add(control);
                case "tick":
                    int milliseconds = (int)Number(Count(words, 2, 2)[1]);
                    return () => Sim.Tick(milliseconds);
                default:
                    throw new FormatException("unknown command " + words[0]);
            }
        }

        // vehicle X Y Z [SPEED] [wanted] [blip SPRITE]: another vehicle.
        private static Action AddVehicle(string[] words)
        {
            Vector3 position = Point(words, 1);
            float speed = words.Length > 4 ? Number(words[4]) : 0f;
            bool wanted = false;
            int sprite = 0;
            for (int index = 5; index < words.Length; index++)
            {
                if (words[index] == "wanted")
                {
                    wanted = true;
                }
                else if (words[index] == "blip" && index + 1 < words.Length)
                {
                    sprite = (int)Number(words[++index]);
                }
                else
                {
                    throw new FormatException("unknown word " + words[index]);
                }
            }

            return () =>
            {
                Vehicle vehicle = Sim.AddVehicle(position, false);
                vehicle.Speed = speed;
                vehicle.Wanted = wanted;
                if (sprite != 0)
                {
                    Sim.AddBlip(sprite, Vector3.Zero, vehicle);
                }

                Sim.Print($"vehicle {vehicle.Handle}");
            };
        }

        // hold|release key NAME, hold|release control NAME.
        private static Action Hold(string[] words, bool held)
        {
            if (words[1] == "key")
            {
                Keys key = Name<Keys>(words[2]);
                return () => { if (held) Sim.HeldKeys.Add(key); else Sim.HeldKeys.Remove(key); };
            }

            if (words[1] == "control")
            {
                Control control = Name<Control>(words[2]);
                return () => { if (held) Sim.HeldControls.Add(control); else Sim.HeldControls.Remove(control); };
            }

            throw new FormatException("hold and release take key or control");
        }

        // The words of a line that has from least to most words, with the command.
        private static string[] Count(string[] words, int least, int most) =>
            words.Length >= least && words.Length <= most ? words : throw new FormatException($"{words[0]} takes other arguments");

        private static Vector3 Point(string[] words, int index) =>
            new Vector3(Number(words[index]), Number(words[index + 1]), Number(words[index + 2]));

        private static float Number(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static T Name<T>(string word) where T : struct =>
            Enum.TryParse(word, true, out T value) && Enum.IsDefined(typeof(T), value) ? value : throw new FormatException($"no {typeof(T).Name} {word}");
    }
}
