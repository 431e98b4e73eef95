/*
 * Stand-in for the game's entities (not the real game): the entity with its activation members,
 * living entities with stamina, ladders and buffs, and the players, the local one with a settable
 * eye, look direction and sights hit, its input, inventory, interface and waypoints.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EntityActivationCommand
{
    public string commandId;
    public string icon;
    public string text;
    public string activateSound;

    public EntityActivationCommand(string _commandId, string _icon, string _text, string _activateSound)
    {
        commandId = _commandId;
        icon = _icon;
        text = _text;
        activateSound = _activateSound;
    }
}

public class Entity : MonoBehaviour
{
    public int entityId;
    public string EntityName;
    public EntityClass EntityClass;
    public World world;
    public bool isEntityRemote;
    public bool isDead;
    public Entity AttachedToEntity;
    // the model's root and the physics body's node; the entity's own node unless the host sets them.
    public Transform ModelTransform;
    public Transform PhysicsTransform;

    // the world position: the node's scene position moved by the floating origin.
    public Vector3 position
    {
        get { return transform.position + Origin.position; }
        set { transform.position = value - Origin.position; }
    }

    public string LocalizedEntityName { get { return EntityName; } }

    // called once when spawned, after its class, world and position are set.
    public virtual void Init()
    {
        ModelTransform = transform;
        PhysicsTransform = transform;
    }

    public virtual bool IsDead() { return isDead; }
    public virtual void Update() { }
    public virtual void OnEntityUnload() { }

    public virtual int AttachEntityToSelf(Entity _entity, int slot = -1) { return -1; }

    public virtual void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback) { }
    public virtual bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing) { return false; }
    public virtual void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing) { }
    public virtual string GetActivationText() { return Localization.Get(LocalizedEntityName); }
}

public enum PassiveEffects
{
    None
}

public class EntityAlive : Entity
{
    public static readonly string MovementTagIdle = "idle";
    public static readonly string MovementTagRunning = "running";

    public float Stamina = 100f;
    public float StaminaMax = 100f;
    public string CurrentMovementTag = MovementTagIdle;
    public bool bInElevator;
    public bool bCanClimbLadders = true;
    public EntityBuffs Buffs = new EntityBuffs();
    // the passive effects on this entity, by effect.
    public readonly Dictionary<PassiveEffects, float> Effects = new Dictionary<PassiveEffects, float>();

    public void AddStamina(float _amount)
    {
        Stamina = Mathf.Clamp(Stamina + _amount, 0f, StaminaMax);
    }

    // whether the entity is on a ladder; the stand-in world has no ladder blocks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalcIfInElevator()
    {
        bInElevator = false;
    }
}

public class EntityBuffs
{
    public enum BuffStatus
    {
        Added,
        FailedInvalidName
    }

    // the names of the buffs it holds.
    public readonly List<string> ActiveBuffs = new List<string>();

    public BuffStatus AddBuff(string _name, int _instigatorId = -1, bool _netSync = true)
    {
        if (string.IsNullOrEmpty(_name))
        {
            return BuffStatus.FailedInvalidName;
        }
        ActiveBuffs.Add(_name);
        return BuffStatus.Added;
    }
}

public class EntityPlayer : EntityAlive
{
}

public class vp_FPCamera : MonoBehaviour
{
    public Vector3 Forward = Vector3.forward;
}

public class PlayerAction
{
    public string Binding;
}

public class PlayerActionsPermanent
{
    public PlayerAction Activate = new PlayerAction { Binding = "E" };
}

public class PlayerActionsLocal
{
    public PlayerAction Activate = new PlayerAction { Binding = "E" };
    public PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}

public class Inventory
{
    public bool holdingItemActionRunning;

    public bool IsHoldingItemActionRunning() { return holdingItemActionRunning; }
}

public class WaypointCollection
{
    // the vehicles whose waypoint is shown.
    public readonly HashSet<EntityVehicle> Shown = new HashSet<EntityVehicle>();

    public void UpdateEntityVehicleWayPoint(EntityVehicle _vehicle, bool _show)
    {
        if (_show) Shown.Add(_vehicle);
        else Shown.Remove(_vehicle);
    }
}

public class EntityPlayerLocal : EntityPlayer
{
    // the eye in world space and where it looks; GetLookRay is made from them.
    public Vector3 EyePosition;
    public Vector3 LookDirection = Vector3.forward;
    // where the sights meet a surface.
    public WorldRayHitInfo HitInfo = new WorldRayHitInfo();
    public vp_FPCamera vp_FPCamera;
    public PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public Inventory inventory = new Inventory();
    public WaypointCollection Waypoints = new WaypointCollection();
    public LocalPlayerUI PlayerUI = new LocalPlayerUI();
    public bool Mounting;

    public override void Init()
    {
        base.Init();
        vp_FPCamera = gameObject.AddComponent<vp_FPCamera>();
    }

    public Ray GetLookRay() { return new Ray(EyePosition, LookDirection); }

    public void MountEvent(bool _mounting) { Mounting = _mounting; }

    public void StartAttachToEntity(Entity _entity, int _slot)
    {
        _entity.AttachEntityToSelf(this, _slot);
    }
}
