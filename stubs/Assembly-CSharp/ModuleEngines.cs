// Stand-in for the game's ModuleEngines, ModuleResourceIntake and FloatCurve. Each physics frame in flight the
// engine calls UpdateThrottle, then fuel flow = maxFuelFlow * (throttleMin + (1 - throttleMin) * throttle) and
// thrust = flow * Isp * g (t/s * s * m/s^2 = kN), applied along the thrust transforms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class ModuleEngines : PartModule
{
    [KSPField] public float maxThrust, minThrust;
    [KSPField] public float maxFuelFlow, minFuelFlow, multFlow = 1, multIsp = 1, g = 9.80665f;
    [KSPField] public bool atmChangeFlow, useAtmCurve, useAtmCurveIsp, useThrottleIspCurve;
    [KSPField] public bool throttleUseAlternate, throttleInstant, throttleInstantShutdown;
    [KSPField] public float throttleMin;
    [KSPField] public string thrustVectorTransformName = "thrustTransform";
    [KSPField(guiActive = true, guiName = "Thrust", guiUnits = "kN", guiFormat = "F1")] public float finalThrust;
    [KSPField(guiActive = true, guiName = "Fuel Flow", guiUnits = "t/s", guiFormat = "F4")] public float fuelFlowGui;
    [KSPField(guiActive = true, guiName = "Specific Impulse", guiUnits = "s", guiFormat = "F1")] public float realIsp;
    [KSPField(guiActive = true, guiName = "Status")] public string status = "Off";
    [KSPField(guiActive = true, guiName = "Throttle")] public float currentThrottle;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Thrust Limiter", isPersistant = true)] public float thrustPercentage = 100;
    [KSPField(guiActive = true, guiName = "Independent Throttle", isPersistant = true)] public bool independentThrottle;
    [KSPField(isPersistant = true)] public bool EngineIgnited;
    [KSPField(isPersistant = true)] public bool flameout;
    public float throttleSetting, requestedThrottle, resultingThrust, requestedMassFlow;
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Transform> thrustTransforms = new List<Transform>();
    public List<float> thrustTransformMultipliers = new List<float>();

    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        ConfigNode curve = node.GetNode("atmosphereCurve");
        if (curve != null) { atmosphereCurve = new FloatCurve(); atmosphereCurve.Load(curve); }
    }

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        thrustTransforms = part.FindModelTransforms(thrustVectorTransformName).ToList();
        thrustTransformMultipliers = thrustTransforms.Select(t => 1f).ToList();
    }

    [KSPEvent(guiActive = true, guiName = "Activate Engine")]
    public virtual void Activate() { EngineIgnited = true; flameout = false; status = "Nominal"; }

    [KSPEvent(guiActive = true, guiName = "Shutdown Engine")]
    public virtual void Shutdown() { EngineIgnited = false; status = "Off"; }

    public virtual void UpdateThrottle()
    {
        FlightCtrlState ctrl = vessel != null ? vessel.ctrlState : null;
        throttleSetting = ctrl != null ? ctrl.mainThrottle : 0f;
        requestedThrottle = throttleSetting * thrustPercentage / 100f;
        // The throttle jumps to the requested value at once; the game's engine ramps toward it
        // unless throttleInstant is set.
        currentThrottle = EngineIgnited ? requestedThrottle : 0f;
    }

    protected void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
        UpdateThrottle();
        if (!EngineIgnited || flameout) { requestedMassFlow = 0f; finalThrust = 0f; resultingThrust = 0f; fuelFlowGui = 0f; return; }
        float thr = Mathf.Clamp01(currentThrottle);
        // No propellant is drawn and flameout is never set here, unlike the game's engine, which
        // burns its propellants and flames out when they run dry.
        requestedMassFlow = maxFuelFlow * (throttleMin + (1f - throttleMin) * thr) * multFlow;
        // Isp is always read at 1 atm, whatever the altitude; the game evaluates the atmosphere
        // curve at the current pressure.
        realIsp = atmosphereCurve.Evaluate(1f) * multIsp;
        finalThrust = requestedMassFlow * realIsp * g;
        resultingThrust = finalThrust;
        fuelFlowGui = requestedMassFlow;
        for (int i = 0; i < thrustTransforms.Count; i++)
        {
            float mult = i < thrustTransformMultipliers.Count ? thrustTransformMultipliers[i] : 1f;
            part.AddForce(-thrustTransforms[i].forward * finalThrust * mult);
        }
    }
}

public class ModuleResourceIntake : PartModule
{
    [KSPField] public string resourceName = "IntakeAir";
    [KSPField] public float area, unitScalar = 1, maxIntakeSpeed = 100;
    public FloatCurve machCurve = new FloatCurve();

    public override void OnLoad(ConfigNode node)
    {
        base.OnLoad(node);
        ConfigNode curve = node.GetNode("machCurve");
        if (curve != null) { machCurve = new FloatCurve(); machCurve.Load(curve); }
    }
}

public class FloatCurve
{
    public AnimationCurve fCurve = new AnimationCurve();

    public void Add(float time, float value) { fCurve.AddKey(time, value); }
    public float Evaluate(float time) { return fCurve.Evaluate(time); }

    /// <summary>Reads `key = time value [tangents]` lines.</summary>
    public void Load(ConfigNode node)
    {
        foreach (string k in node.GetValues("key"))
        {
            string[] f = k.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Any tangents after the value are ignored here; the game's FloatCurve uses them to
            // shape the curve.
            Add(float.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture));
        }
    }
}
