// A stand-in for the game's API: parts, their modules and resources, with only the members that
// the mod's modules call and that the example needs to play the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public enum ResourceFlowMode
{
    NO_FLOW,
    ALL_VESSEL
}

public enum StackIconGrouping
{
    NONE,
    SAME_MODULE
}

public class PartResourceDefinition
{
    public string name;
    public int id;
}

public class PartResourceLibrary
{
    private static PartResourceLibrary instance;
    private readonly Dictionary<string, PartResourceDefinition> definitions = new Dictionary<string, PartResourceDefinition>();

    public static PartResourceLibrary Instance => instance ?? (instance = new PartResourceLibrary());

    private PartResourceLibrary()
    {
        // The RESOURCE_DEFINITION nodes of the *.cfg files under GameData beside the running program.
        var gameData = Path.Combine(AppContext.BaseDirectory, "GameData");
        var files = Directory.Exists(gameData) ? Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories) : new string[0];
        foreach (var file in files)
        {
            bool inDefinition = false;
            foreach (var line in File.ReadAllLines(file))
            {
                var words = line.Split('=');
                if (line.Trim() == "RESOURCE_DEFINITION")
                {
                    inDefinition = true;
                }
                else if (inDefinition && words.Length == 2 && words[0].Trim() == "name")
                {
                    var name = words[1].Trim();
                    if (!definitions.ContainsKey(name))
                    {
                        definitions.Add(name, new PartResourceDefinition { name = name, id = definitions.Count + 1 });
                    }
                    inDefinition = false;
                }
            }
        }
    }

    public PartResourceDefinition GetDefinition(string name)
    {
        definitions.TryGetValue(name, out var definition);
        return definition;
    }
}

public class PartResource
{
    public string resourceName;
    public int id;
    public double amount;
    public double maxAmount;

    public PartResource(string resourceName, double amount, double maxAmount)
    {
        this.resourceName = resourceName;
        id = PartResourceLibrary.Instance.GetDefinition(resourceName).id;
        this.amount = amount;
        this.maxAmount = maxAmount;
    }
}

public class Part : Component
{
    public Vessel vessel;
    public List<PartModule> Modules = new List<PartModule>();
    public List<PartResource> Resources = new List<PartResource>();
    public string stagingIcon;
    public StackIconGrouping stackIconGrouping;
    public double temperature;

    public Part()
    {
        gameObject = new GameObject();
        // Every part has one renderer, its model.
        gameObject.AddComponent<Renderer>();
    }

    public T AddModule<T>(T module) where T : PartModule
    {
        module.part = this;
        module.gameObject = gameObject;
        Modules.Add(module);
        return module;
    }

    public List<Renderer> GetPartRenderers()
    {
        return new List<Renderer> { gameObject.GetComponent<Renderer>() };
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        return Modules.OfType<T>().ToList();
    }

    public double RequestResource(int id, double demand)
    {
        return Move(vessel.parts, id, demand);
    }

    public double RequestResource(int id, double demand, ResourceFlowMode mode, bool usePriority)
    {
        // usePriority is ignored here. Any mode other than NO_FLOW draws on the whole ship.
        return Move(Flow(mode), id, demand);
    }

    public void GetConnectedResourceTotals(int id, ResourceFlowMode mode, out double amount, out double maxAmount, bool pulling)
    {
        // pulling is ignored here: the totals cover this part alone under NO_FLOW and the whole
        // ship otherwise.
        Totals(Flow(mode), id, out amount, out maxAmount);
    }

    private List<Part> Flow(ResourceFlowMode mode)
    {
        return mode == ResourceFlowMode.NO_FLOW ? new List<Part> { this } : vessel.parts;
    }

    /// <summary>
    /// Takes a positive demand out of the parts' resources, never below 0, and puts a negative one
    /// into them, never above maxAmount; returns what moved.
    /// </summary>
    internal static double Move(List<Part> parts, int id, double demand)
    {
        double left = demand;
        foreach (var resource in parts.SelectMany(p => p.Resources).Where(r => r.id == id))
        {
            double moved = left > 0 ? Math.Min(left, resource.amount) : Math.Max(left, resource.amount - resource.maxAmount);
            resource.amount -= moved;
            left -= moved;
        }
        return demand - left;
    }

    internal static void Totals(List<Part> parts, int id, out double amount, out double maxAmount)
    {
        var resources = parts.SelectMany(p => p.Resources).Where(r => r.id == id).ToList();
        amount = resources.Sum(r => r.amount);
        maxAmount = resources.Sum(r => r.maxAmount);
    }
}

public class ConfigNode
{
    private readonly Dictionary<string, string> values = new Dictionary<string, string>();

    public void AddValue(string name, string value)
    {
        values[name] = value;
    }

    public string GetValue(string name)
    {
        values.TryGetValue(name, out var value);
        return value;
    }

    public bool HasValue(string name)
    {
        return values.ContainsKey(name);
    }
}

public class PartModule : Component
{
    public enum StartState
    {
        None,
        Orbital
    }

    public Part part;
    public BaseFieldList Fields = new BaseFieldList();
    public BaseEventList Events = new BaseEventList();

    public Vessel vessel => part.vessel;

    public PartModule()
    {
        const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var field in GetType().GetFields(members))
        {
            var attribute = field.GetCustomAttribute<KSPField>();
            if (attribute != null)
            {
                Fields.Add(new BaseField(attribute, field, this));
            }
        }
        foreach (var method in GetType().GetMethods(members))
        {
            var attribute = method.GetCustomAttribute<KSPEvent>();
            if (attribute != null)
            {
                Events.Add(new BaseEvent(attribute, method, this));
            }
        }
    }

    public virtual void OnStart(StartState state)
    {
    }

    public virtual void OnLoad(ConfigNode node)
    {
    }

    public virtual void OnActive()
    {
    }

    public virtual bool IsStageable()
    {
        return false;
    }

    public void Save(ConfigNode node)
    {
        foreach (var field in Fields.Where(f => f.isPersistant))
        {
            node.AddValue(field.name, Convert.ToString(field.value, CultureInfo.InvariantCulture));
        }
    }

    public void Load(ConfigNode node)
    {
        foreach (var field in Fields.Where(f => f.isPersistant && node.HasValue(f.name)))
        {
            field.value = Convert.ChangeType(node.GetValue(field.name), field.value.GetType(), CultureInfo.InvariantCulture);
        }
        OnLoad(node);
    }
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public float requestedThrottle;

    [KSPEvent(guiActive = true, guiName = "Activate Engine")]
    public void Activate()
    {
        EngineIgnited = true;
    }

    [KSPEvent(guiActive = true, guiName = "Shutdown Engine")]
    public void Shutdown()
    {
        EngineIgnited = false;
    }

    public void UpdateThrottle()
    {
        requestedThrottle = vessel.ctrlState.mainThrottle;
    }
}

public class BaseField
{
    private readonly FieldInfo field;
    private readonly object host;
    public string name;
    public string guiName;
    public bool guiActive;
    public bool isPersistant;
    public UI_Control uiControlFlight;

    public BaseField(KSPField attribute, FieldInfo field, object host)
    {
        this.field = field;
        this.host = host;
        name = field.Name;
        guiName = attribute.guiName;
        guiActive = attribute.guiActive;
        isPersistant = attribute.isPersistant;
        uiControlFlight = field.GetCustomAttribute<UI_Control>();
    }

    public object value
    {
        get { return field.GetValue(host); }
        set { field.SetValue(host, value); }
    }
}

public class BaseEvent
{
    private readonly MethodInfo method;
    private readonly object host;
    public string name;
    public string guiName;
    public bool guiActive;

    public BaseEvent(KSPEvent attribute, MethodInfo method, object host)
    {
        this.method = method;
        this.host = host;
        name = method.Name;
        guiName = attribute.guiName;
        guiActive = attribute.guiActive;
    }

    public void Invoke()
    {
        method.Invoke(host, null);
    }
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string name] => Find(f => f.name == name);
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] => Find(e => e.name == name);
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public string groupName;
    public string groupDisplayName;
    public string guiName;
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public string groupName;
    public string guiName;
    public bool guiActive;
    public bool active;
    public bool guiActiveEditor;
    public bool guiActiveUnfocused;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public bool isPersistent;
}

public class KSPActionParam
{
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
}

public class UI_Toggle : UI_Control
{
    public string disabledText;
    public string enabledText;
}

public class UI_FloatRange : UI_Control
{
    public float minValue;
    public float maxValue;
    public float stepIncrement;
}
