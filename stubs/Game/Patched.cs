/*
 * Stand-in for the game methods the mod patches (not the real game), each doing the game's plain
 * work and kept from inlining, as a large game method never is: the vehicle spawner's position
 * check, the player controller's movement step, the radial menu's fill and action, and finding the
 * entity a collider belongs to.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemActionSpawnVehicle
{
    public string entityToSpawn;
    // the vehicle's width, height and length.
    public Vector3 vehicleSize;

    // a spot where the look ray meets the ground; true when there is room for the vehicle on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CalcSpawnPosition(EntityPlayerLocal _player, ref Vector3 position)
    {
        World _world = GameManager.Instance.World;
        Ray _look = _player.GetLookRay();
        if (!Voxel.Raycast(_world, _look, 4f + vehicleSize.x, 0, 0, 0f))
        {
            return false;
        }
        position = Voxel.voxelRayHitInfo.hit.pos;
        Vector3 _side = Vector3.Cross(_look.direction, Vector3.up).normalized;
        Vector3 _centre = position - Origin.position + Vector3.up * (vehicleSize.y * 0.5f + 0.05f);
        return CheckForSpace(_centre, _side, vehicleSize.z, Vector3.Cross(_side, Vector3.up), vehicleSize.x, Vector3.up, vehicleSize.y);
    }

    // whether the box about _centre (scene space), _a long along _dirA and so on, is free of solid cells.
    public bool CheckForSpace(Vector3 _centre, Vector3 _dirA, float _a, Vector3 _dirB, float _b, Vector3 _dirC, float _c)
    {
        World _world = GameManager.Instance.World;
        for (float i = -0.5f; i <= 0.5f; i += 0.125f)
            for (float j = -0.5f; j <= 0.5f; j += 0.125f)
                for (float k = -0.5f; k <= 0.5f; k += 0.125f)
                {
                    Vector3 _p = _centre + Origin.position + _dirA * (_a * i) + _dirB * (_b * j) + _dirC * (_c * k);
                    if (_world.IsSolid(World.worldToBlockPos(_p)))
                    {
                        return false;
                    }
                }
        return true;
    }
}

public class vp_FPController : MonoBehaviour
{
    public CharacterController m_CharacterController;
    public Transform m_Transform;
    public bool m_Grounded = true;
    public float m_StepHeight = 0.3f;
    public Vector3 m_MotorThrottle;
    public Vector3 m_ExternalForce;

    // one movement step: the controller climbs what m_StepHeight allows and moves by the push.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedMove()
    {
        m_CharacterController.stepOffset = m_StepHeight;
        m_Transform.position = m_Transform.position + m_MotorThrottle + m_ExternalForce;
    }
}

public class XUiC_RadialEntry
{
    public int CommandIndex;
}

public class XUiC_Radial
{
    public class RadialContextEntity
    {
        public Entity EntityFocused;
        public EntityActivationCommand[] Commands;
        public EntityAlive Player;
    }

    public object context;
    public XUiC_RadialEntry[] menuItem = new XUiC_RadialEntry[0];
    public bool[] menuItemState = new bool[0];
    public int selectedIndex = -1;
    public bool IsOpen;

    // fills a slot per activation command, usable where the entity allows it; a single usable one runs at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentEntityData(Entity _entity, EntityAlive _player)
    {
        var _commands = new List<EntityActivationCommand>();
        _entity.InitLocalActivationCommands(_commands.Add);
        context = new RadialContextEntity { EntityFocused = _entity, Commands = _commands.ToArray(), Player = _player };
        menuItem = new XUiC_RadialEntry[_commands.Count];
        menuItemState = new bool[_commands.Count];
        int _usable = 0;
        for (int i = 0; i < _commands.Count; i++)
        {
            menuItem[i] = new XUiC_RadialEntry { CommandIndex = i };
            menuItemState[i] = _entity.AllowActivationCommand(_commands[i].commandId, _player as EntityPlayerLocal);
            if (menuItemState[i])
            {
                _usable++;
                selectedIndex = i;
            }
        }
        IsOpen = true;
        if (_usable == 1)
        {
            CallContextAction();
        }
        else
        {
            selectedIndex = -1;
        }
    }

    // runs the selected slot's command on the entity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallContextAction()
    {
        var _ctx = context as RadialContextEntity;
        if (_ctx == null || selectedIndex < 0 || selectedIndex >= menuItem.Length || !menuItemState[selectedIndex])
        {
            return;
        }
        _ctx.EntityFocused.OnEntityActivated(_ctx.Commands[menuItem[selectedIndex].CommandIndex], _ctx.Player as EntityPlayerLocal);
        Close();
    }

    public void Close()
    {
        IsOpen = false;
    }
}

public static class CollisionCallForward
{
    // the entity whose node holds the given one.
    public static Entity FindEntity(Transform _transform)
    {
        for (Transform _t = _transform; _t != null; _t = _t.parent)
        {
            Entity _e = _t.GetComponent<Entity>();
            if (_e)
            {
                return _e;
            }
        }
        return null;
    }
}
