// Stand-in for the game's Part: modules, attach nodes, a `model` child transform, mass/cost modifiers and forces.
using System.Collections.Generic;
using UnityEngine;

public class Part : MonoBehaviour
{
    static uint nextFlightId;

    public AvailablePart partInfo;
    public string partName;
    public Vessel vessel;
    public uint flightID = ++nextFlightId;
    public List<PartModule> Modules = new List<PartModule>();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public List<Part> symmetryCounterparts = new List<Part>();
    /// <summary>Current mass (t); prefabMass is the config's.</summary>
    public float mass, prefabMass;
    /// <summary>Sum of this physics frame's AddForce calls (kN, world).</summary>
    public Vector3 force;
    bool modulesStarted;

    /// <summary>Starts the modules the way the game does when a part enters a scene: OnStart(state) on each,
    /// after which the part calls their OnUpdate/OnFixedUpdate every frame.</summary>
    public void StartModules(PartModule.StartState state)
    {
        foreach (PartModule m in Modules.ToArray()) m.OnStart(state);
        modulesStarted = true;
    }

    void Update()
    {
        if (!modulesStarted) return;
        foreach (PartModule m in Modules.ToArray()) if (m) m.OnUpdate();
    }

    void FixedUpdate()
    {
        force = Vector3.zero;
        if (!modulesStarted) return;
        foreach (PartModule m in Modules.ToArray()) if (m) m.OnFixedUpdate();
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }

    public Transform FindModelTransform(string name)
    {
        Transform[] all = FindModelTransforms(name);
        return all.Length > 0 ? all[0] : null;
    }

    public Transform[] FindModelTransforms(string name)
    {
        var found = new List<Transform>();
        Collect(transform.Find("model") ?? transform, name, found);
        return found.ToArray();
    }

    static void Collect(Transform t, string name, List<Transform> found)
    {
        if (t.name == name) found.Add(t);
        for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), name, found);
    }

    public T[] FindModelComponents<T>() => (transform.Find("model") ?? transform).GetComponentsInChildren<T>(true);

    public float GetModuleMass(float defaultMass, ModifierStagingSituation sit = ModifierStagingSituation.CURRENT)
    {
        float sum = 0f;
        foreach (PartModule m in Modules) if (m is IPartMassModifier mm) sum += mm.GetModuleMass(defaultMass, sit);
        return sum;
    }

    public float GetModuleCosts(float defaultCost, ModifierStagingSituation sit = ModifierStagingSituation.CURRENT)
    {
        float sum = 0f;
        foreach (PartModule m in Modules) if (m is IPartCostModifier cm) sum += cm.GetModuleCost(defaultCost, sit);
        return sum;
    }

    public void UpdateMass() { mass = prefabMass + GetModuleMass(prefabMass); }

    /// <summary>
    /// Forces are only summed into force here and move nothing; the game's Part applies them to its
    /// rigidbody.
    /// </summary>
    public void AddForce(Vector3 f) { force += f; }
}

public class AttachNode
{
    public string id;
    public Vector3 position, orientation;
    public int size;
}

public enum ModifierStagingSituation { CURRENT, STAGED, UNSTAGED }
public enum ModifierChangeWhen { FIXED, STAGED, CONSTANTLY }

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}
