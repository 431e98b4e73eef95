/*
 * Stand-in for the game's log, mod loading and data (not the real game). Mod.Load reads a mod
 * folder as the game would: ModInfo.xml, then Config/Localization.txt, entityclasses.xml,
 * vehicles.xml and items.xml, into Localization, EntityClass, Vehicle.PropertyMap and ItemClass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

public static class Log
{
    // every line logged, for the host to read back.
    public static readonly List<string> Lines = new List<string>();

    public static void Out(string _text) { Write("INF", _text); }
    public static void Warning(string _text) { Write("WRN", _text); }
    public static void Error(string _text) { Write("ERR", _text); }
    public static void Exception(Exception _e) { Write("EXC", _e.ToString()); }

    private static void Write(string _level, string _text)
    {
        Lines.Add(_level + " " + _text);
        Console.WriteLine(_level + " " + _text);
    }
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
    public string Version;

    // reads the mod folder's ModInfo.xml and Config/ files.
    public static Mod Load(string _folder)
    {
        XElement _info = XDocument.Load(System.IO.Path.Combine(_folder, "ModInfo.xml")).Root;
        var _mod = new Mod
        {
            Name = (string)_info.Element("Name")?.Attribute("value"),
            Version = (string)_info.Element("Version")?.Attribute("value")
        };
        string _config = System.IO.Path.Combine(_folder, "Config");
        Localization.Load(System.IO.Path.Combine(_config, "Localization.txt"));
        // Each Config file is read as a full list of entries directly under its root element, and
        // a missing file adds nothing. The game instead applies a mod's Config XML files as XPath
        // patches onto its own data.
        foreach (XElement _class in Read(_config, "entityclasses.xml", "entity_class"))
        {
            EntityClass.Add((string)_class.Attribute("name"), DynamicProperties.Read(_class));
        }
        foreach (XElement _vehicle in Read(_config, "vehicles.xml", "vehicle"))
        {
            Vehicle.PropertyMap[(string)_vehicle.Attribute("name")] = DynamicProperties.Read(_vehicle);
        }
        foreach (XElement _item in Read(_config, "items.xml", "item"))
        {
            ItemClass.Add((string)_item.Attribute("name"), DynamicProperties.Read(_item));
        }
        return _mod;
    }

    private static IEnumerable<XElement> Read(string _config, string _file, string _element)
    {
        string _path = System.IO.Path.Combine(_config, _file);
        return File.Exists(_path) ? XDocument.Load(_path).Root.Elements(_element) : Enumerable.Empty<XElement>();
    }
}

public class VersionInformation
{
    public string LongString;
}

public static class Constants
{
    public static VersionInformation cVersionInformation = new VersionInformation { LongString = "stand-in host 1.0" };
}

public static class Localization
{
    private static readonly Dictionary<string, string> english = new Dictionary<string, string>();

    // the english text of a key, else the key itself.
    public static string Get(string _key)
    {
        return _key != null && english.TryGetValue(_key, out string _text) ? _text : _key;
    }

    // a CSV file whose first row names the columns: Key, and english among them.
    internal static void Load(string _path)
    {
        if (!File.Exists(_path))
        {
            return;
        }
        string[] _lines = File.ReadAllLines(_path);
        int _column = Array.IndexOf(Fields(_lines[0]), "english");
        foreach (string _line in _lines.Skip(1))
        {
            string[] _fields = Fields(_line);
            if (_fields.Length > _column && _fields[0].Length > 0)
            {
                english[_fields[0]] = _fields[_column];
            }
        }
    }

    // splits a CSV row on commas outside double quotes; "" inside quotes is one quote.
    private static string[] Fields(string _line)
    {
        var _fields = new List<string>();
        var _field = new System.Text.StringBuilder();
        bool _quoted = false;
        for (int i = 0; i < _line.Length; i++)
        {
            char _c = _line[i];
            if (_c == '"' && _quoted && i + 1 < _line.Length && _line[i + 1] == '"')
            {
                _field.Append('"');
                i++;
            }
            else if (_c == '"')
            {
                _quoted = !_quoted;
            }
            else if (_c == ',' && !_quoted)
            {
                _fields.Add(_field.ToString());
                _field.Clear();
            }
            else
            {
                _field.Append(_c);
            }
        }
        _fields.Add(_field.ToString());
        return _fields.ToArray();
    }
}

// the <property name value/> lines of a data node, and its nested <property class> blocks.
public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public readonly Dictionary<string, DynamicProperties> Classes = new Dictionary<string, DynamicProperties>();

    public static DynamicProperties Read(XElement _node)
    {
        var _p = new DynamicProperties();
        foreach (XElement _e in _node.Elements("property"))
        {
            if (_e.Attribute("class") != null)
            {
                _p.Classes[(string)_e.Attribute("class")] = Read(_e);
            }
            else
            {
                _p.Values[(string)_e.Attribute("name")] = (string)_e.Attribute("value") ?? "";
            }
        }
        return _p;
    }

    public bool TryGetValue(string _class, string _key, out string _value)
    {
        _value = null;
        return Classes.TryGetValue(_class, out DynamicProperties _c) && _c.Values.TryGetValue(_key, out _value);
    }

    public bool GetBool(string _key)
    {
        return Values.TryGetValue(_key, out string _v) && bool.TryParse(_v, out bool _b) && _b;
    }
}

public class EntityClass
{
    private static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();

    public DynamicProperties Properties;
    private string typeName;
    private Type type;
    // the type its Class property names, among the loaded assemblies; null when there is none.
    public Type classname { get { return type ?? (type = FindType(typeName)); } }
    public string[] Tags = new string[0];

    public static int FromString(string _name)
    {
        return _name.GetHashCode();
    }

    public static EntityClass GetEntityClass(int _id)
    {
        return list.TryGetValue(_id, out EntityClass _class) ? _class : null;
    }

    internal static void Add(string _name, DynamicProperties _properties)
    {
        _properties.Values.TryGetValue("Class", out string _type);
        _properties.Values.TryGetValue("Tags", out string _tags);
        list[FromString(_name)] = new EntityClass
        {
            Properties = _properties,
            typeName = _type,
            Tags = string.IsNullOrEmpty(_tags) ? new string[0] : _tags.Split(',')
        };
    }

    internal static Type FindType(string _name)
    {
        return string.IsNullOrEmpty(_name) ? null : AppDomain.CurrentDomain.GetAssemblies().Select(_a => _a.GetType(_name)).FirstOrDefault(_t => _t != null);
    }
}

// an item from items.xml, with the actions its Action0, Action1... blocks name.
public class ItemClass
{
    private static readonly Dictionary<string, ItemClass> list = new Dictionary<string, ItemClass>();

    public readonly List<ItemActionSpawnVehicle> Actions = new List<ItemActionSpawnVehicle>();

    public static ItemClass GetItemClass(string _name)
    {
        return list.TryGetValue(_name, out ItemClass _item) ? _item : null;
    }

    internal static void Add(string _name, DynamicProperties _properties)
    {
        var _item = new ItemClass();
        for (int i = 0; _properties.Classes.TryGetValue("Action" + i, out DynamicProperties _a); i++)
        {
            if (_a.Values.TryGetValue("Class", out string _kind) && _kind == "SpawnVehicle")
            {
                _a.Values.TryGetValue("Vehicle", out string _vehicle);
                _a.Values.TryGetValue("VehicleSize", out string _size);
                float[] _s = (_size ?? "1,1,1").Split(',').Select(_v => float.Parse(_v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                _item.Actions.Add(new ItemActionSpawnVehicle { entityToSpawn = _vehicle, vehicleSize = new UnityEngine.Vector3(_s[0], _s[1], _s[2]) });
            }
        }
        list[_name] = _item;
    }
}
