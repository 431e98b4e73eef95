/*
 * answers the `boats` console command. The first parameter picks a subcommand: check, surface,
 * wake, reset, get or set. Anything else, or nothing, lists every boat. All gathers the boat
 * entities and Nearest picks the boat a command acts on. set edits that boat's spec object in
 * place, keeps it through BoatConfig, and hands the same object to every boat of the same vehicle
 * name before rebuilding each. Any exception is caught and printed as one console line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Boats.Core;
using UnityEngine;

namespace Boats
{
    // `boats`: what each boat is doing out on the water, and lets one's handling be changed
    // while the game is running, without a restart and without touching the install's XML.
    // an edit lasts until the game closes or `boats reset` brings the file back.
    public class ConsoleCmdBoats : ConsoleCmdAbstract
    {
        // the commands this console command answers to.
        public override string[] getCommands()
        {
            return new string[] { "boats" };
        }

        // one line for the list of commands.
        public override string getDescription()
        {
            return "Boats: what each boat is doing, and live tuning.";
        }

        // the longer help for `help boats`.
        public override string getHelp()
        {
            return
                "boats                  every boat: afloat, draft, speed, helm\n" +
                "boats get              handling of the boat you are in (or the nearest)\n" +
                "boats set <name> <v>   change one value live, e.g. boats set thrust.0 5\n" +
                "                       (names as in vehicles.xml; .0 .1 .2 pick from a list)\n" +
                "boats surface <v>      how far up its top block water is drawn (0.5)\n" +
                "boats reset            drop live changes, re-read vehicles.xml\n" +
                "boats wake             let every sleeping boat settle again\n" +
                "boats check            is everything wired up?";
        }

        // runs the subcommand in _params[0]; with none, lists every boat.
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            try
            {
                // getting the world from the game.
                World _world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (_world == null)
                {
                    Out("No world loaded.");
                    return;
                }

                // only the subcommand is lowercased; names and values pass through as typed. An
                // unknown subcommand, or surface given no value, falls through to the listing.
                string _sub = _params.Count > 0 ? _params[0].ToLowerInvariant() : "";

                if (_sub == "check")
                {
                    Out("Boats v" + BoatsMod.Version() + " for game " + BoatsMod.SupportedGameVersions);
                    Out("launch onto water: " + (BoatsMod.PlacementPatched ? "on" : "OFF (patch not applied)"));
                    foreach (string _classname in new string[] { "vehicleBoatsAirboat", "vehicleBoatsRowboat" })
                    {
                        EntityClass _class = EntityClass.GetEntityClass(EntityClass.FromString(_classname));
                        // tells apart a class missing from entityclasses and one that
                        // Placement.IsBoat turns down.
                        Out(_classname + ": " + (_class == null ? "NOT in entityclasses" : Placement.IsBoat(_classname) ? "ok" : "class is not EntityVBoat"));
                    }
                    return;
                }

                if (_sub == "surface" && _params.Count > 1)
                {
                    // a value that is not a number makes float.Parse throw, and the catch below
                    // prints its message.
                    WaterSurface.SurfaceInCell = float.Parse(_params[1], CultureInfo.InvariantCulture);
                    Out("water surface drawn " + WaterSurface.SurfaceInCell.ToString("0.00") + " up its top block");
                    return;
                }

                if (_sub == "wake")
                {
                    int _woken = 0;
                    foreach (EntityVBoat _b in All(_world))
                    {
                        // only local boats that are asleep are woken, and the count covers just
                        // those.
                        if (!_b.isEntityRemote && !_b.RBActive)
                        {
                            _b.RBActive = true;
                            _woken++;
                        }
                    }
                    Out(_woken + " boat(s) woken");
                    return;
                }

                if (_sub == "reset")
                {
                    BoatConfig.Forget();
                    // Forget runs first, so the kept edits are gone before each boat's Setup.
                    foreach (EntityVBoat _boat in All(_world))
                    {
                        _boat.Setup();
                    }
                    Out("live changes dropped");
                    return;
                }

                if (_sub == "get" || _sub == "set")
                {
                    EntityVBoat _boat = Nearest(_world, _senderInfo);
                    if (_boat == null)
                    {
                        Out("No boat in the world.");
                        return;
                    }
                    // a boat that has no spec yet is set up first, so get and set always have
                    // values to show or change.
                    if (_boat.Spec == null)
                    {
                        _boat.Setup();
                    }

                    if (_sub == "set")
                    {
                        if (_params.Count < 3)
                        {
                            Out("boats set <name> <value>");
                            return;
                        }
                        // NaN and infinities are rejected along with text that doesn't parse.
                        if (!float.TryParse(_params[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float _v) || !BoatSpec.IsFinite(_v))
                        {
                            Out("'" + _params[2] + "' is not a number");
                            return;
                        }
                        // false for an unknown name; nothing is then kept or spread to other
                        // boats.
                        if (!_boat.Spec.Set(_params[1], _v))
                        {
                            Out("no value called '" + _params[1] + "'");
                            return;
                        }
                        // kept against this vehicle, so a boat built later is tuned the same,
                        // and given to every boat placed already of the same kind.
                        BoatConfig.Keep(_boat.GetVehicle(), _boat.Spec);
                        foreach (EntityVBoat _other in All(_world))
                        {
                            // matched by vehicle name, the chosen boat included, so it is rebuilt
                            // as well.
                            if (_other.GetVehicle().GetName() == _boat.GetVehicle().GetName())
                            {
                                // the same object, not a copy, so a later set on any of these
                                // boats changes them all.
                                _other.Spec = _boat.Spec;
                                _other.Rebuild();
                            }
                        }
                    }

                    Out(_boat.GetVehicle().GetName() + " -> " + _boat.Spec);
                    return;
                }

                int _count = 0;
                foreach (EntityVBoat _boat in All(_world))
                {
                    Out(_boat.Describe() + " at " + _boat.position.ToString("0.0"));
                    _count++;
                }
                if (_count == 0)
                {
                    Out("No boat in the world.");
                }
            }
            catch (Exception _e)
            {
                Out("boats: " + _e.Message);
            }
        }

        // every boat in the world, from the entity list.
        private static List<EntityVBoat> All(World _world)
        {
            var _boats = new List<EntityVBoat>();
            // the result is a new list, filled by walking the world's entity list.
            List<Entity> _entities = _world.Entities.list;
            for (int i = 0; i < _entities.Count; i++)
            {
                if (_entities[i] is EntityVBoat _boat)
                {
                    _boats.Add(_boat);
                }
            }
            return _boats;
        }

        // the boat to report on: the one the player is in, else the nearest one.
        private static EntityVBoat Nearest(World _world, CommandSenderInfo _sender)
        {
            Entity _from = null;
            // a remote sender is looked up by entity id and stays null when absent; a local one is
            // the primary player.
            if (_sender.RemoteClientInfo != null)
            {
                _world.Entities.dict.TryGetValue(_sender.RemoteClientInfo.entityId, out _from);
            }
            else
            {
                _from = _world.GetPrimaryPlayer();
            }

            EntityVBoat _nearest = null;
            float _best = float.MaxValue;
            foreach (EntityVBoat _boat in All(_world))
            {
                // the boat the sender rides wins at once, even when another is closer.
                if (_from != null && _from.AttachedToEntity == _boat)
                {
                    return _boat;
                }
                // squared distance orders the same as distance. With no sender entity every
                // distance is 0, and the strict < keeps the first boat listed.
                float _d = _from != null ? (_boat.position - _from.position).sqrMagnitude : 0f;
                if (_d < _best)
                {
                    _best = _d;
                    _nearest = _boat;
                }
            }
            return _nearest;
        }

        // writes one line to the console output for the player.
        private static void Out(string _line)
        {
            // every line goes to the game console's output.
            SdtdConsole.Instance.Output(_line);
        }
    }
}
