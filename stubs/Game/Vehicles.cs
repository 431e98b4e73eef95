/*
 * Stand-in for the game's vehicles (not the real game): the vehicle entity with its seats, inputs,
 * lock and plain activation rules (drive, ride, storage), the Vehicle made from its vehicles.xml
 * properties with a part for each property class naming a `class` (`X` makes `VPX`), and the part
 * base class. The game's own driving physics is not here: PhysicsInputMove does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MovementInput
{
    public float moveForward;
    public float moveStrafe;
    public bool jump;
    public bool running;
}

public class NavObject
{
    public bool IsActive = true;
}

public static class IKController
{
    public class Target
    {
        public AvatarIKGoal avatarGoal;
        public Transform transform;
    }
}

public class EntityVehicle : Entity
{
    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    // who sits in each seat; seat 0 is the driver's.
    public Entity[] attachedEntities = new Entity[0];
    public MovementInput movementInput = new MovementInput();
    public float motorTorque;
    public float brakeTorque;
    public float wheelDir;
    public bool isTurnTowardsLook;
    public NavObject NavObject = new NavObject();
    public bool isLocked;
    public string ownerId;
    public readonly List<string> allowedUsers = new List<string>();

    public bool IsEngineRunning { get; set; }
    public bool RBActive { get; set; } = true;

    // makes its Vehicle from the class's vehicle, its body, and a seat per seatN property class.
    public override void Init()
    {
        base.Init();
        vehicle = new Vehicle(EntityName, this);
        vehicleRB = gameObject.AddComponent<Rigidbody>();
        attachedEntities = new Entity[vehicle.Properties.Classes.Keys.Count(_k => _k.StartsWith("seat"))];
    }

    public Vehicle GetVehicle() { return vehicle; }

    public virtual void PhysicsInputMove() { }

    public override void Update()
    {
        vehicle.Update(Time.deltaTime);
    }

    public bool hasDriver { get { return attachedEntities.Length > 0 && attachedEntities[0] != null; } }
    public Entity AttachedMainEntity { get { return attachedEntities.Length > 0 ? attachedEntities[0] : null; } }
    public bool IsDriven() { return hasDriver; }
    public bool isDriveable() { return !IsDead(); }
    public int GetAttachMaxCount() { return attachedEntities.Length; }
    public Entity GetAttached(int _slot) { return attachedEntities[_slot]; }

    public EntityPlayerLocal GetAttachedPlayerLocal()
    {
        return attachedEntities.OfType<EntityPlayerLocal>().FirstOrDefault();
    }

    // whether it has a free seat for the entity.
    public bool CanAttach(Entity _entity)
    {
        return FreeSeat(0) >= 0;
    }

    private int FreeSeat(int _from)
    {
        for (int i = _from; i < attachedEntities.Length; i++)
        {
            if (attachedEntities[i] == null)
            {
                return i;
            }
        }
        return -1;
    }

    // seats the entity in the slot (the first free one for -1), putting off whoever sat there.
    public override int AttachEntityToSelf(Entity _entity, int slot = -1)
    {
        if (slot < 0)
        {
            slot = FreeSeat(0);
        }
        if (slot < 0 || slot >= attachedEntities.Length)
        {
            return -1;
        }
        if (attachedEntities[slot] != null)
        {
            attachedEntities[slot].AttachedToEntity = null;
        }
        attachedEntities[slot] = _entity;
        _entity.AttachedToEntity = this;
        return slot;
    }

    public bool hasLock() { return ownerId != null; }
    public bool LocalPlayerIsOwner() { return ownerId == PlatformManager.InternalLocalUserIdentifier; }
    public bool isAllowedUser(string _user) { return allowedUsers.Contains(_user); }

    public bool IsLockedForLocalPlayer(EntityPlayerLocal _player)
    {
        return isLocked && hasLock() && !LocalPlayerIsOwner() && !isAllowedUser(PlatformManager.InternalLocalUserIdentifier);
    }

    public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        _addCallback(new EntityActivationCommand("drive", "drive", null, null));
        _addCallback(new EntityActivationCommand("ride", "drive", null, null));
        _addCallback(new EntityActivationCommand("storage", "loot", null, null));
    }

    // drive: the helm free and not locked; ride: a free seat past the helm; storage: not locked.
    public override bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
    {
        string _command = _commandName.ToString();
        bool _open = !IsLockedForLocalPlayer(_playerFocusing);
        return _command == "drive" ? _open && attachedEntities.Length > 0 && attachedEntities[0] == null
            : _command == "ride" ? FreeSeat(1) >= 0
            : _command == "storage" && _open;
    }

    public override void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        if (_command.commandId == "drive")
        {
            _playerFocusing.StartAttachToEntity(this, 0);
        }
        else if (_command.commandId == "ride")
        {
            _playerFocusing.StartAttachToEntity(this, FreeSeat(1));
        }
        else if (_command.commandId == "storage")
        {
            _playerFocusing.PlayerUI.windowManager.Open("vehicleStorage");
        }
    }
}

public class EntityDriveable : EntityVehicle
{
}

public class Vehicle
{
    // each vehicle's properties from vehicles.xml, by vehicle name.
    public static readonly Dictionary<string, DynamicProperties> PropertyMap = new Dictionary<string, DynamicProperties>();

    private readonly string name;
    private readonly List<VehiclePart> parts = new List<VehiclePart>();
    private bool connected;

    public DynamicProperties Properties;
    public EntityVehicle entity;
    public float SteerAngleMax = 30f;
    public float CurrentSteeringPercent;
    public float CurrentMotorTorquePercent;
    public bool CanTurbo = true;

    // sprinting at the helm, when turbo is allowed.
    public bool IsTurbo { get { return CanTurbo && entity.hasDriver && entity.movementInput.running; } }

    public Vehicle(string _name, EntityVehicle _entity)
    {
        name = _name;
        entity = _entity;
        PropertyMap.TryGetValue(_name, out Properties);
        Properties = Properties ?? new DynamicProperties();
        foreach (KeyValuePair<string, DynamicProperties> _class in Properties.Classes)
        {
            Type _type = _class.Value.Values.TryGetValue("class", out string _part) ? EntityClass.FindType("VP" + _part) : null;
            if (_type != null)
            {
                var _made = (VehiclePart)Activator.CreateInstance(_type);
                _made.vehicle = this;
                _made.tag = _class.Key;
                parts.Add(_made);
            }
        }
    }

    public string GetName() { return name; }
    public Transform GetMeshTransform() { return entity.ModelTransform; }
    public T FindPart<T>() where T : VehiclePart { return parts.OfType<T>().FirstOrDefault(); }

    // each frame: the parts meet the model's nodes on the first, then the steering reaches them.
    public void Update(float _dt)
    {
        if (!connected)
        {
            connected = true;
            parts.ForEach(_p => _p.InitPrefabConnections());
        }
        CurrentSteeringPercent = entity.wheelDir / SteerAngleMax;
        parts.ForEach(_p => _p.Update(_dt));
    }
}

public class VehiclePart
{
    public Vehicle vehicle;
    // the property class this part was made from.
    public string tag;
    public List<IKController.Target> ikTargets;

    // a value of its property class, "" when missing.
    public string GetProperty(string _key)
    {
        return vehicle.Properties.TryGetValue(tag, _key, out string _value) ? _value : "";
    }

    // the mesh node its `transform` property names.
    public Transform GetTransform()
    {
        string _name = GetProperty("transform");
        Transform _mesh = vehicle.GetMeshTransform();
        return _mesh && _name.Length > 0 ? _mesh.Find(_name) : null;
    }

    public void InitIKTarget(AvatarIKGoal _goal, Transform _target)
    {
        if (_target)
        {
            (ikTargets = ikTargets ?? new List<IKController.Target>()).Add(new IKController.Target { avatarGoal = _goal, transform = _target });
        }
    }

    public virtual void InitPrefabConnections() { }
    public virtual void Update(float _dt) { }
}
