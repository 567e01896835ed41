// Stand-in for ScriptHookVDotNet and the game: GTA.Native, the natives that the script names. Each
// call is printed with its arguments; the queries answer from the world in Sim.cs.
using System.Linq;

namespace GTA.Native
{
    public enum Hash
    {
        DISABLE_CONTROL_ACTION, DOES_BLIP_EXIST, GET_BLIP_FROM_ENTITY, GET_BLIP_SPRITE, GET_FIRST_BLIP_INFO_ID,
        GET_NEXT_BLIP_INFO_ID, IS_VEHICLE_WANTED, SET_DRIVE_TASK_CRUISE_SPEED, TASK_FOLLOW_NAV_MESH_TO_COORD,
        TASK_HELI_MISSION, TASK_VEHICLE_DRIVE_TO_COORD, TASK_VEHICLE_DRIVE_WANDER, TASK_VEHICLE_PARK,
        TASK_WANDER_STANDARD
    }

    public static class Function
    {
        // Where GET_FIRST_BLIP_INFO_ID left off, for GET_NEXT_BLIP_INFO_ID.
        private static int blipCursor;

        public static void Call(Hash hash, params object[] arguments) => Answer(hash, arguments);

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            object result = Answer(hash, arguments);
            return result == null ? default(T) : (T)result;
        }

        private static object Answer(Hash hash, object[] arguments)
        {
            int first = arguments.Length > 0 && arguments[0] is int handle ? handle : 0;
            object result = null;
            // Only the blip queries and the wanted check get an answer here. The task,
            // cruise-speed and control natives are just printed, so unlike in the game no ped or
            // vehicle takes a task and no control is disabled.
            switch (hash)
            {
                case Hash.GET_FIRST_BLIP_INFO_ID:
                    blipCursor = 0;
                    result = BlipOfSprite(first, blipCursor);
                    break;
                case Hash.GET_NEXT_BLIP_INFO_ID:
                    result = BlipOfSprite(first, ++blipCursor);
                    break;
                case Hash.DOES_BLIP_EXIST:
                    result = Sim.FindBlip(first) != null;
                    break;
                case Hash.GET_BLIP_SPRITE:
                    result = Sim.FindBlip(first)?.Sprite ?? 0;
                    break;
                case Hash.GET_BLIP_FROM_ENTITY:
                    result = Sim.Blips.FirstOrDefault(blip => blip.Vehicle?.Handle == first)?.Handle ?? 0;
                    break;
                case Hash.IS_VEHICLE_WANTED:
                    result = Sim.Vehicles.Any(vehicle => vehicle.Handle == first && vehicle.Wanted);
                    break;
            }

            Sim.Print($"{hash}({string.Join(", ", arguments.Select(Sim.Format))})" + (result == null ? "" : " -> " + Sim.Format(result)));
            return result;
        }

        // The handle of the index-th blip of a sprite, or 0 when there is none.
        private static int BlipOfSprite(int sprite, int index) =>
            Sim.Blips.Where(blip => blip.Sprite == sprite).Skip(index).FirstOrDefault()?.Handle ?? 0;
    }
}
