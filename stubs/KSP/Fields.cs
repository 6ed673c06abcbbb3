// Stand-in for KSP's field and event reflection: [KSPField]/[KSPEvent] members become
// BaseField/BaseEvent entries of a module's Fields/Events, with their UI_Control attributes
// (each module gets its own control instances), and fields load from and save to ConfigNodes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>(T arg);
public delegate void Callback<T, U>(T arg1, U arg2);

[Flags]
public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName = "", guiUnits = "", guiFormat = "", groupName = "", groupDisplayName = "";
    public bool groupStartCollapsed, advancedTweakable;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool active = true, guiActive, guiActiveEditor, guiActiveUnfocused, externalToEVAOnly = true;
    public string guiName = "", groupName = "", groupDisplayName = "";
    public bool groupStartCollapsed;
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
    public UI_Scene affectSymCounterparts = UI_Scene.All;
    public bool controlEnabled = true, suppressEditorShipModified;
    public Callback<BaseField, object> onFieldChanged;
    public Callback<BaseField, object> onSymmetryFieldChanged;
    /// <summary>The PAW widget showing this control, while the part's PAW is open.</summary>
    public UIPartActionItem partActionItem;
}

public class UI_FloatEdit : UI_Control
{
    public float minValue = float.MinValue, maxValue = float.MaxValue;
    public float incrementLarge, incrementSmall, incrementSlide;
    public int sigFigs = 3;
    public string unit = "";
}

public class UI_Toggle : UI_Control
{
    public string enabledText = "Enabled", disabledText = "Disabled";
}

public class UI_ChooseOption : UI_Control
{
    public string[] options = new string[0];
    public string[] display;
}

public class BaseField
{
    public readonly string name;
    public string guiName, guiUnits, guiFormat;
    public bool guiActive, guiActiveEditor, isPersistant;
    public UI_Control uiControlEditor, uiControlFlight;
    public object host;
    public event Callback<object> OnValueModified;

    internal BaseField(KSPField attribute, FieldInfo field, object host)
    {
        name = field.Name;
        FieldInfo = field;
        this.host = host;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? field.Name : attribute.guiName;
        guiUnits = attribute.guiUnits; guiFormat = attribute.guiFormat;
        guiActive = attribute.guiActive; guiActiveEditor = attribute.guiActiveEditor; isPersistant = attribute.isPersistant;
        foreach (UI_Control control in field.GetCustomAttributes(typeof(UI_Control), true))
        {
            if ((control.scene & UI_Scene.Editor) != 0) uiControlEditor = control;
            if ((control.scene & UI_Scene.Flight) != 0) uiControlFlight = control;
        }
    }

    public FieldInfo FieldInfo { get; private set; }
    public object GetValue(object host) { return FieldInfo.GetValue(host); }
    public T GetValue<T>(object host) { return (T)FieldInfo.GetValue(host); }
    public void SetValue(object newValue, object host) { FieldInfo.SetValue(host, Convert(newValue, FieldInfo.FieldType)); }

    /// <summary>Sent by the PAW after it set a value.</summary>
    internal void FireValueModified(object value) { if (OnValueModified != null) OnValueModified(value); }

    internal string Display(object host)
    {
        object value = GetValue(host);
        if (value is float && !string.IsNullOrEmpty(guiFormat)) return ((float)value).ToString(guiFormat, CultureInfo.InvariantCulture) + guiUnits;
        if (value is double && !string.IsNullOrEmpty(guiFormat)) return ((double)value).ToString(guiFormat, CultureInfo.InvariantCulture) + guiUnits;
        if (value is bool && uiControlEditor is UI_Toggle)
            return (bool)value ? ((UI_Toggle)uiControlEditor).enabledText : ((UI_Toggle)uiControlEditor).disabledText;
        return Text(value) + guiUnits;
    }

    internal static string Text(object value)
    {
        if (value == null) return "";
        if (value is Vector3) { Vector3 v = (Vector3)value; return Text(v.x) + "," + Text(v.y) + "," + Text(v.z); }
        if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        return value.ToString();
    }

    /// <summary>Parses config text, or converts a value, into the field's type.</summary>
    internal static object Convert(object value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value)) return value;
        string text = value is string ? (string)value : Text(value);
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text.Trim());
        if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
        if (type == typeof(Vector3))
        {
            string[] parts = text.Split(',');
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture),
                float.Parse(parts[2], CultureInfo.InvariantCulture));
        }
        return System.Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }
}

public class BaseFieldList : IEnumerable<BaseField>
{
    private readonly List<BaseField> fields = new List<BaseField>();

    public BaseFieldList(object host)
    {
        for (Type t = host.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                KSPField attribute = (KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField));
                if (attribute != null && fields.Find(x => x.name == f.Name) == null) fields.Add(new BaseField(attribute, f, host));
            }
    }

    public BaseField this[string name] { get { return fields.Find(f => f.name == name); } }
    public BaseField this[int index] { get { return fields[index]; } }
    public int Count { get { return fields.Count; } }
    public IEnumerator<BaseField> GetEnumerator() { return fields.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return fields.GetEnumerator(); }

    /// <summary>Every field the node has a value for; a value that does not parse is logged and skipped.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in fields)
        {
            ConfigNode curveNode = f.FieldInfo.FieldType == typeof(FloatCurve) ? node.GetNode(f.name) : null;
            if (curveNode != null)
            {
                FloatCurve curve = new FloatCurve();
                curve.Load(curveNode);
                f.FieldInfo.SetValue(f.host, curve);
                continue;
            }
            string text = node.GetValue(f.name);
            if (text == null) continue;
            try { f.SetValue(text, f.host); }
            catch (Exception ex) { Debug.LogWarning("Cannot parse field " + f.name + " = " + text + ": " + ex.Message); }
        }
    }

    public void Save(ConfigNode node)
    {
        foreach (BaseField f in fields)
        {
            if (!f.isPersistant) continue;
            FloatCurve curve = f.GetValue(f.host) as FloatCurve;
            if (curve != null) curve.Save(node.AddNode(f.name));
            else node.AddValue(f.name, BaseField.Text(f.GetValue(f.host)));
        }
    }
}

public class BaseEventDetails
{
    public enum Sender { UNKNOWN, USER, AUTO }
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public Sender sender;
    public BaseEventDetails(Sender sender) { this.sender = sender; }
    public void Set<T>(string key, T value) { values[key] = value; }
    public T Get<T>(string key) { object v; return values.TryGetValue(key, out v) ? (T)v : default(T); }
}

public class BaseEvent
{
    public readonly string name;
    public string guiName;
    public bool active, guiActive, guiActiveEditor, guiActiveUnfocused;
    private readonly MethodInfo method;
    private readonly object host;

    internal BaseEvent(KSPEvent attribute, MethodInfo method, object host)
    {
        name = method.Name;
        this.method = method;
        this.host = host;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? method.Name : attribute.guiName;
        active = attribute.active; guiActive = attribute.guiActive; guiActiveEditor = attribute.guiActiveEditor;
        guiActiveUnfocused = attribute.guiActiveUnfocused;
    }

    public void Invoke() { Invoke(null); }

    internal void Invoke(BaseEventDetails data)
    {
        try { method.Invoke(host, method.GetParameters().Length == 0 ? null : new object[] { data }); }
        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
    }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    private readonly List<BaseEvent> events = new List<BaseEvent>();

    public BaseEventList(object host)
    {
        for (Type t = host.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                KSPEvent attribute = (KSPEvent)Attribute.GetCustomAttribute(m, typeof(KSPEvent));
                if (attribute != null && events.Find(x => x.name == m.Name) == null) events.Add(new BaseEvent(attribute, m, host));
            }
    }

    public BaseEvent this[string name] { get { return events.Find(e => e.name == name); } }
    public int Count { get { return events.Count; } }
    public IEnumerator<BaseEvent> GetEnumerator() { return events.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return events.GetEnumerator(); }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, SpaceCentre = 5, Credits = 4, EditorAny = 6, Flight = 7, TrackingStation = 8, EditorVAB = 9, EditorSPH = 10, FlightAndEditor = 11 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

/// <summary>KSP's curve of keys, loaded from "key = time value [inTangent outTangent]" lines.</summary>
public class FloatCurve
{
    public AnimationCurve Curve = new AnimationCurve();
    public float Evaluate(float time) { return Curve.Evaluate(time); }
    public void Add(float time, float value) { Curve.AddKey(time, value); }
    public void Add(float time, float value, float inTangent, float outTangent) { Curve.AddKey(new Keyframe(time, value, inTangent, outTangent)); }

    public void Load(ConfigNode node)
    {
        Curve = new AnimationCurve();
        foreach (string key in node.GetValues("key"))
        {
            string[] parts = key.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            float[] v = new float[4];
            for (int i = 0; i < parts.Length && i < 4; i++) v[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
            Curve.AddKey(new Keyframe(v[0], v[1], v[2], v[3]));
        }
    }

    public void Save(ConfigNode node)
    {
        foreach (Keyframe k in Curve.keys)
            node.AddValue("key", string.Join(" ", BaseField.Text(k.time), BaseField.Text(k.value), BaseField.Text(k.inTangent), BaseField.Text(k.outTangent)));
    }
}
