/*
 * chooses the handling a vehicle's boats are built with: a spec kept by the console under the
 * vehicle's name, else one parsed from the vehicle's boat property class. The kept specs are
 * static and shared by every caller until Forget clears them.
 */
using System.Collections.Generic;
using System.Reflection;
using Boats.Core;

namespace Boats
{

    // the handling each vehicle is built with: what the console changed, kept per vehicle name
    // until `boats reset`, else what the vehicle's properties say.
    public static class BoatConfig
    {
        // the property class a vehicle's handling is read from in vehicles.xml.
        public const string Node = "boat";

        /// <summary>
        /// keyed by vehicle name; For hands back the kept object itself, so every boat given it
        /// shares the same instance.
        /// </summary>
        private static readonly Dictionary<string, BoatSpec> tuned = new Dictionary<string, BoatSpec>();

        // whether the vehicle names any Mobile Workstations spot in its `workstations` block.
        public static bool HasStationSpots(Vehicle _vehicle)
        {
            DynamicProperties _p = _vehicle?.Properties;
            // only slot0 is looked at, and it must be non-empty.
            return _p != null && _p.TryGetValue("workstations", "slot0", out string _t) && !string.IsNullOrEmpty(_t);
        }

        // whether another mod is loaded, by the name of the assembly it ships.
        public static bool Loaded(string _assembly)
        {
            // matches the simple assembly name exactly, case included.
            foreach (Assembly _mod in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (_mod.GetName().Name == _assembly)
                {
                    return true;
                }
            }
            return false;
        }

        // where to read the boat's handling back: the console's change first, then the file.
        public static BoatSpec For(Vehicle _vehicle)
        {
            string _name = _vehicle.GetName();
            if (tuned.TryGetValue(_name, out BoatSpec _kept))
            {
                return _kept;
            }
            DynamicProperties _properties = _vehicle.Properties;
            // a missing property class or key reaches Parse as null.
            BoatSpec _spec = BoatSpec.Parse(_key => _properties != null && _properties.TryGetValue(Node, _key, out string _value) ? _value : null);
            // file specs are not cached here, so each call without a kept entry parses again and
            // logs again.
            Log.Out("[Boats] " + _name + " -> " + _spec);
            if (HasStationSpots(_vehicle) && !Loaded("MobileWorkstations"))
            {
                Log.Warning("[Boats] " + _name + " has station spots, but Mobile Workstations is not loaded: they do nothing. It is its own download: put its MobileWorkstations folder in Mods beside Boats.");
            }
            return _spec;
        }

        // what `boats` last wrote this vehicle, when anything did.
        public static void Keep(Vehicle _vehicle, BoatSpec _spec)
        {
            // a later Keep for the same vehicle name replaces the earlier one.
            tuned[_vehicle.GetName()] = _spec;
        }

        // start again between games.
        public static void Forget()
        {
            tuned.Clear();
        }
    }
}
