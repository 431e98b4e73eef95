/*
 * Does the game's part and no more, through the stand-in host: loads the mod folder, starts the
 * mod, spawns each boat on a lake, runs two seconds of the game's steps, then runs each console
 * line typed on standard input.
 */
using System;
using System.IO;
using System.Linq;
using Boats;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // the mod folder: Boats.dll with ModInfo.xml and Config/ beside it.
        Mod _mod = Mod.Load(Path.GetDirectoryName(typeof(BoatsMod).Assembly.Location));

        // a lake, water cells 0 to 2 over solid ground, with a bank to the east.
        var _world = new World();
        _world.Fill(new Vector3i(-20, -2, -20), new Vector3i(20, -1, 20), false);
        _world.Fill(new Vector3i(-10, 0, -10), new Vector3i(10, 2, 10), true);
        _world.Fill(new Vector3i(11, 0, -20), new Vector3i(20, 2, 20), false);
        GameManager.Instance.World = _world;
        // the game's water is drawn after the opaque things.
        MeshDescription.meshes = new[] { new MeshDescription(), new MeshDescription { materials = new[] { new Material("water", 3000) } } };
        _world.Spawn(typeof(EntityPlayerLocal), "player", null, new Vector3(14f, 3f, 0f));

        new BoatsMod().InitMod(_mod);
        SdtdConsole.Instance.RegisterCommand(new ConsoleCmdBoats());

        float _x = -4f;
        foreach (string _name in Vehicle.PropertyMap.Keys.Where(Placement.IsBoat))
        {
            var _boat = (EntityVBoat)_world.SpawnEntity(_name, Vector3.zero);
            // at rest: the keel its draft under the surface.
            _boat.Setup();
            AddModel(_boat);
            WaterSurface.SurfaceAt(_world, new Vector3(_x, 1f, 0f), out float _surface);
            _boat.position = new Vector3(_x, _surface - _boat.Spec.Keel - _boat.Spec.Draft, 0f);
            _x += 8f;
        }
        _world.Run(2f);

        string _line;
        while ((_line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + _line);
            SdtdConsole.Instance.ExecuteSync(_line, new CommandSenderInfo());
        }
    }

    // the nodes of the boat's model that its parts and frames look up by name, and a hull collider.
    static void AddModel(EntityVBoat _boat)
    {
        DynamicProperties _p = _boat.vehicle.Properties;
        string[] _names = _p.Classes.Values
            .SelectMany(_c => new[] { "transform", "rudders", "oars" }.Select(_k => _c.Values.TryGetValue(_k, out string _v) ? _v : ""))
            .SelectMany(_v => _v.Split(','))
            .Select(_n => _n.Trim())
            .Where(_n => _n.Length > 0)
            .Concat(new[] { "Lamps", "WaterMask", "Hull" })
            .ToArray();
        float _side = -0.6f;
        foreach (string _name in _names)
        {
            var _node = new GameObject(_name);
            _node.transform.parent = _boat.transform;
            // one oar each side
            _node.transform.localPosition = new Vector3(_side = -_side, 0f, 0f);
            if (_name == "WaterMask")
            {
                _node.AddComponent<Renderer>().sharedMaterial = new Material("hull mask", 2000);
            }
            if (_name == "Hull")
            {
                _node.layer = 21;
                _node.AddComponent<BoxCollider>().size = new Vector3(_boat.Spec.Beam, 0.8f, _boat.Spec.Length);
            }
        }
    }
}
