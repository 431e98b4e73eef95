/*
 * Stand-in for the game's world (not the real game): block cells of water and of solid ground that
 * the host sets, the entity and player lists, spawning an entity of a class, the host's loop of
 * fixed steps and frames, and a voxel ray cast through the solid cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3i : IEquatable<Vector3i>
{
    public int x, y, z;

    public Vector3i(int _x, int _y, int _z) { x = _x; y = _y; z = _z; }

    public bool Equals(Vector3i _o) { return x == _o.x && y == _o.y && z == _o.z; }
    public override bool Equals(object _o) { return _o is Vector3i _v && Equals(_v); }
    public override int GetHashCode() { return HashCode.Combine(x, y, z); }
}

public class DictionaryList<TKey, TValue>
{
    public readonly List<TValue> list = new List<TValue>();
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();

    public void Add(TKey _key, TValue _value)
    {
        dict[_key] = _value;
        list.Add(_value);
    }

    public void Remove(TKey _key)
    {
        if (dict.TryGetValue(_key, out TValue _value))
        {
            dict.Remove(_key);
            list.Remove(_value);
        }
    }
}

public class GameManager
{
    public static GameManager Instance = new GameManager();
    public static bool IsDedicatedServer;

    public World World;
}

// the floating origin: the world position the scene's zero stands at.
public static class Origin
{
    public static Vector3 position;
}

public class World
{
    private readonly HashSet<Vector3i> water = new HashSet<Vector3i>();
    private readonly HashSet<Vector3i> solid = new HashSet<Vector3i>();
    private int nextEntityId = 1;

    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();

    public static Vector3i worldToBlockPos(Vector3 _pos)
    {
        return new Vector3i((int)Math.Floor(_pos.x), (int)Math.Floor(_pos.y), (int)Math.Floor(_pos.z));
    }

    public bool IsWater(Vector3i _cell) { return water.Contains(_cell); }
    public bool IsSolid(Vector3i _cell) { return solid.Contains(_cell); }

    // fills the cells from one corner to the other, both included, with water or solid ground.
    public void Fill(Vector3i _from, Vector3i _to, bool _water)
    {
        for (int x = _from.x; x <= _to.x; x++)
            for (int y = _from.y; y <= _to.y; y++)
                for (int z = _from.z; z <= _to.z; z++)
                    (_water ? water : solid).Add(new Vector3i(x, y, z));
    }

    public EntityPlayerLocal GetPrimaryPlayer()
    {
        foreach (EntityPlayer _p in Players.list)
        {
            if (_p is EntityPlayerLocal _local)
            {
                return _local;
            }
        }
        return null;
    }

    // makes an entity of the named class at a world position and lists it; null for an unknown class.
    public Entity SpawnEntity(string _className, Vector3 _position)
    {
        EntityClass _class = EntityClass.GetEntityClass(EntityClass.FromString(_className));
        return _class != null && _class.classname != null ? Spawn(_class.classname, _className, _class, _position) : null;
    }

    // makes an entity of a type (a player has no class in the mod's data) and lists it.
    public Entity Spawn(Type _type, string _name, EntityClass _class, Vector3 _position)
    {
        var _entity = (Entity)new GameObject(_name).AddComponent(_type);
        _entity.entityId = nextEntityId++;
        _entity.EntityName = _name;
        _entity.EntityClass = _class;
        _entity.world = this;
        _entity.position = _position;
        _entity.Init();
        Entities.Add(_entity.entityId, _entity);
        if (_entity is EntityPlayer _player)
        {
            Players.Add(_entity.entityId, _player);
        }
        return _entity;
    }

    public void RemoveEntity(Entity _entity)
    {
        _entity.OnEntityUnload();
        Entities.Remove(_entity.entityId);
        Players.Remove(_entity.entityId);
    }

    // the game's loop for _seconds: each fixed step moves the awake vehicles, then a frame updates every entity.
    public void Run(float _seconds)
    {
        for (float t = 0f; t < _seconds - 1e-4f; t += Time.fixedDeltaTime)
        {
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time = Time.fixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
            foreach (Entity _e in Entities.list.ToArray())
            {
                if (_e is EntityVehicle _v && _v.RBActive)
                {
                    _v.vehicleRB.ClearForces();
                    _v.PhysicsInputMove();
                }
            }
            foreach (Entity _e in Entities.list.ToArray())
            {
                _e.Update();
            }
        }
    }
}

public class HitInfoDetails
{
    public Vector3 pos;
}

public class WorldRayHitInfo
{
    public bool bHitValid;
    public HitInfoDetails hit = new HitInfoDetails();
}

public static class Voxel
{
    public static WorldRayHitInfo voxelRayHitInfo = new WorldRayHitInfo();

    // marches the ray in 2 cm steps until it enters a solid cell; the hit is where it entered.
    public static bool Raycast(World _world, Ray _ray, float _distance, int _hitMask, int _flags, float _radius)
    {
        voxelRayHitInfo = new WorldRayHitInfo();
        for (float d = 0f; d <= _distance; d += 0.02f)
        {
            Vector3 _p = _ray.origin + _ray.direction * d;
            if (_world.IsSolid(World.worldToBlockPos(_p)))
            {
                voxelRayHitInfo.bHitValid = true;
                voxelRayHitInfo.hit.pos = _p;
                return true;
            }
        }
        return false;
    }
}
