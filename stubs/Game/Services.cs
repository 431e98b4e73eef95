/*
 * Stand-in for the game's smaller services (not the real game): the local player's interface,
 * passive effects, sounds, the connection and platform user, key binding markup and the water's
 * mesh description, each doing the plain thing its name says.
 */
using System.Collections.Generic;
using UnityEngine;

public class XUi
{
    public bool IsUsingItemActionEntryUse;
}

public class GUIWindowManager
{
    private readonly HashSet<string> open = new HashSet<string>();

    public bool IsWindowOpen(string _name) { return open.Contains(_name); }
    public void Open(string _name) { open.Add(_name); }
}

public class LocalPlayerUI
{
    public XUi xui = new XUi();
    public GUIWindowManager windowManager = new GUIWindowManager();

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player)
    {
        return _player?.PlayerUI;
    }
}

public static class EffectManager
{
    // the value the entity's passive effects give, else the base value.
    public static float GetValue(PassiveEffects _effect, object _itemValue, float _baseValue, EntityAlive _entity, object _recipe, string[] _tags)
    {
        return _entity != null && _entity.Effects.TryGetValue(_effect, out float _v) ? _v : _baseValue;
    }
}

namespace Audio
{
    public static class Manager
    {
        // every sound played, for the host to read back.
        public static readonly List<string> Played = new List<string>();

        public static void PlayInsidePlayerHead(string _sound)
        {
            Played.Add(_sound);
        }
    }
}

public class ConnectionManager
{
    public static ConnectionManager Instance = new ConnectionManager();

    public bool IsServer = true;
}

public static class PlatformManager
{
    public static string InternalLocalUserIdentifier = "local";
}

public static class XUiUtils
{
    public static string GetBindingXuiMarkupString(PlayerAction _action)
    {
        return "[" + _action.Binding + "]";
    }
}

// what each kind of block mesh is drawn with; the host sets the water's.
public class MeshDescription
{
    public static MeshDescription[] meshes;

    public Material[] materials;
}
