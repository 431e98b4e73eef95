// Plays the game's part for the tests as the example does: the shipped mod folder loaded and the
// mod started once, then a fresh lake for each test, boats spawned at rest on it, a local player.
using System.IO;
using System.Linq;
using Boats;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Host
{
    // water in cells 0 to 2 (surface 2.5) over ground, a bank from x 11 (its top at 3).
    public const float Surface = 2.5f;
    static Mod mod;

    public static void Start()
    {
        if (mod != null) return;
        mod = Mod.Load(Path.GetDirectoryName(typeof(BoatsMod).Assembly.Location));
        new BoatsMod().InitMod(mod);
        SdtdConsole.Instance.RegisterCommand(new ConsoleCmdBoats());
    }

    // a new lake with a local player on the bank; what the last world held is unloaded.
    public static World NewWorld()
    {
        Start();
        World old = GameManager.Instance.World;
        foreach (Entity e in old?.Entities.list.ToArray() ?? new Entity[0]) old.RemoveEntity(e);
        Physics.colliders.Clear();
        BoatConfig.Forget();
        WaterSurface.SurfaceInCell = 0.5f;
        Origin.position = Vector3.zero;
        var world = new World();
        world.Fill(new Vector3i(-20, -2, -20), new Vector3i(20, -1, 20), false);
        world.Fill(new Vector3i(-10, 0, -10), new Vector3i(10, 2, 10), true);
        world.Fill(new Vector3i(11, 0, -20), new Vector3i(20, 2, 20), false);
        GameManager.Instance.World = world;
        MeshDescription.meshes = new[] { new MeshDescription(), new MeshDescription { materials = new[] { new Material("water", 3000) } } };
        world.Spawn(typeof(EntityPlayerLocal), "player", null, new Vector3(14f, 3f, 0f));
        return world;
    }

    public static EntityPlayerLocal Player { get { return GameManager.Instance.World.GetPrimaryPlayer(); } }

    // a boat at rest on the lake: its keel its draft under the surface, with its model's nodes.
    public static EntityVBoat Boat(string name, float x = 0f, float z = 0f)
    {
        var boat = (EntityVBoat)GameManager.Instance.World.SpawnEntity(name, Vector3.zero);
        boat.Setup();
        boat.position = new Vector3(x, Surface - boat.Spec.Keel - boat.Spec.Draft, z);
        foreach (string node in new[] { "Helm", "Tiller", "RudderL", "RudderR", "Rudder", "Propeller", "Lamps" }) Node(boat, node, Vector3.zero);
        Node(boat, "OarPort", new Vector3(-0.6f, 0f, 0f));
        Node(boat, "OarStarboard", new Vector3(0.6f, 0f, 0f));
        Node(boat, "WaterMask", Vector3.zero).gameObject.AddComponent<Renderer>().sharedMaterial = new Material("hull mask", 2000);
        GameObject hull = Node(boat, "Hull", Vector3.zero).gameObject;
        hull.layer = 21;
        hull.AddComponent<BoxCollider>().size = new Vector3(boat.Spec.Beam, 0.8f, boat.Spec.Length);
        return boat;
    }

    public static Transform Node(Entity parent, string name, Vector3 at)
    {
        var node = new GameObject(name).transform;
        node.parent = parent.transform;
        node.localPosition = at;
        return node;
    }

    // the driver at the helm with the engine running.
    public static EntityPlayerLocal Drive(EntityVBoat boat)
    {
        boat.AttachEntityToSelf(Player, 0);
        boat.IsEngineRunning = true;
        return Player;
    }

    // the player's eye straight above a point of the boat's model, looking down at it.
    public static void LookDownAt(EntityVBoat boat, float x, float y, float z)
    {
        Player.EyePosition = boat.position + new Vector3(x, y + 1.5f, z);
        Player.LookDirection = Vector3.down;
    }

    public static string[] Type(string line)
    {
        return SdtdConsole.Instance.ExecuteSync(line, new CommandSenderInfo()).ToArray();
    }
}
