/*
 * Stand-in for the optional Mobile Workstations mod (not the real mod): only the prompt that
 * EntityVBoat finds by reflection, naming the stations in the vehicle's `workstations` slots.
 */
using System.Collections.Generic;

namespace MobileWorkstations
{
    public static class Patches
    {
        // the prompt for a vehicle's workstations; null when it names none.
        public static string Text(EntityVehicle _vehicle)
        {
            var _names = new List<string>();
            for (int i = 0; _vehicle.vehicle.Properties.TryGetValue("workstations", "slot" + i, out string _slot); i++)
            {
                _names.Add(Localization.Get(_slot));
            }
            return _names.Count == 0 ? null : "Use a workstation: " + string.Join(", ", _names);
        }
    }
}
