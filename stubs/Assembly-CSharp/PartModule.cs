// Stand-in for the game's PartModule: Fields, Events and Actions built from the KSPField/KSPEvent/KSPAction
// attributes; the part drives OnLoad, OnStart, OnUpdate and OnFixedUpdate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Flying = 8 }

    public Part part;
    public string moduleName;
    public Vessel vessel => part != null ? part.vessel : null;
    public string ClassName => GetType().Name;
    public BaseFieldList Fields;
    public BaseEventList Events;
    public BaseActionList Actions;

    protected void Awake()
    {
        part = GetComponent<Part>();
        moduleName = ClassName;
        Fields = new BaseFieldList(this);
        Events = new BaseEventList(this);
        Actions = new BaseActionList(this);
    }

    /// <summary>The game's load: KSPField values from the MODULE node, then OnLoad(node).</summary>
    public void Load(ConfigNode node)
    {
        Fields.Load(node);
        OnLoad(node);
    }

    /// <summary>The game's save: persistent KSPField values, then OnSave(node).</summary>
    public void Save(ConfigNode node)
    {
        node.SetValue("name", moduleName, true);
        Fields.Save(node);
        OnSave(node);
    }

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual string GetInfo() { return ""; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName = "", guiUnits = "", guiFormat = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool active = true, guiActive, guiActiveEditor, guiActiveUnfocused;
    public float unfocusedRange;
    public string guiName = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

/// <summary>
/// Only None is defined in this stub; the game's KSPActionGroup also has Stage, Gear, Light, RCS,
/// SAS, Brakes, Abort and the custom groups.
/// </summary>
public enum KSPActionGroup { None = 0 }
public enum KSPActionType { Activate, Deactivate }

public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

public class BaseField
{
    public readonly string name;
    public string guiName, guiUnits, guiFormat;
    public bool guiActive, guiActiveEditor, isPersistant;
    readonly FieldInfo info;

    public BaseField(FieldInfo info, KSPField a)
    {
        this.info = info;
        name = info.Name;
        guiName = string.IsNullOrEmpty(a.guiName) ? info.Name : KSP.Localization.Localizer.Format(a.guiName);
        guiUnits = a.guiUnits; guiFormat = a.guiFormat;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; isPersistant = a.isPersistant;
    }

    public Type FieldType => info.FieldType;
    public object GetValue(object host) { return info.GetValue(host); }

    /// <summary>Sets the value; text is parsed into the field's type.</summary>
    public bool SetValue(object value, object host)
    {
        Type t = info.FieldType;
        if (value is string s && t != typeof(string))
            value = t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        else if (value != null && !t.IsInstanceOfType(value))
            value = Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        info.SetValue(host, value);
        return true;
    }
}

public class BaseFieldList : IEnumerable<BaseField>
{
    readonly object host;
    readonly List<BaseField> list = new List<BaseField>();

    public BaseFieldList(object host)
    {
        this.host = host;
        foreach (FieldInfo f in host.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (f.GetCustomAttributes(typeof(KSPField), true) is KSPField[] a && a.Length > 0) list.Add(new BaseField(f, a[0]));
    }

    public BaseField this[string name] => list.Find(f => f.name == name);
    public int Count => list.Count;

    public void Load(ConfigNode node)
    {
        foreach (BaseField f in list)
        {
            string v = node.GetValue(f.name);
            if (v == null) continue;
            try { f.SetValue(v, host); }
            catch (Exception e) { Debug.LogWarning("[PartModule] " + f.name + " = " + v + ": " + e.Message); }
        }
    }

    public void Save(ConfigNode node)
    {
        foreach (BaseField f in list)
            if (f.isPersistant) node.SetValue(f.name, Convert.ToString(f.GetValue(host), CultureInfo.InvariantCulture), true);
    }

    public IEnumerator<BaseField> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class BaseEvent
{
    public readonly string name;
    public string guiName;
    public bool active, guiActive, guiActiveEditor;
    readonly Action invoke;

    public BaseEvent(string name, KSPEvent a, Action invoke)
    {
        this.name = name; this.invoke = invoke;
        guiName = string.IsNullOrEmpty(a.guiName) ? name : KSP.Localization.Localizer.Format(a.guiName);
        active = a.active; guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor;
    }

    public void Invoke() { invoke(); }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    readonly List<BaseEvent> list = new List<BaseEvent>();

    public BaseEventList(object host)
    {
        foreach (MethodInfo m in host.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            if (m.GetParameters().Length == 0 && m.GetCustomAttributes(typeof(KSPEvent), true) is KSPEvent[] a && a.Length > 0)
                list.Add(new BaseEvent(m.Name, a[0], (Action)Delegate.CreateDelegate(typeof(Action), host, m)));
    }

    public BaseEvent this[string name] => list.Find(e => e.name == name);
    public bool Contains(string name) => this[name] != null;
    public IEnumerator<BaseEvent> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class BaseAction
{
    public readonly string name;
    public string guiName;
    readonly Action<KSPActionParam> invoke;

    public BaseAction(string name, string guiName, Action<KSPActionParam> invoke) { this.name = name; this.guiName = guiName; this.invoke = invoke; }
    public void Invoke(KSPActionParam p) { invoke(p); }
}

public class BaseActionList : IEnumerable<BaseAction>
{
    readonly List<BaseAction> list = new List<BaseAction>();

    public BaseActionList(object host)
    {
        foreach (MethodInfo m in host.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            if (m.GetCustomAttributes(typeof(KSPAction), true) is KSPAction[] a && a.Length > 0)
                list.Add(new BaseAction(m.Name, a[0].guiName, (Action<KSPActionParam>)Delegate.CreateDelegate(typeof(Action<KSPActionParam>), host, m)));
    }

    public BaseAction this[string name] => list.Find(a => a.name == name);
    public IEnumerator<BaseAction> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}
