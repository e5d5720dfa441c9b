// Stand-in for the game's Vessel, FlightCtrlState, Vector3d and FlightGlobals: a vessel is a set of parts
// with a flight state that the host (the example) sets.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    /// <summary>
    /// The game's enum also has ESCAPING and DOCKED, which this stub lacks.
    /// </summary>
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32 }

    public string vesselName = "";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public Situations situation = Situations.PRELAUNCH;
    public double altitude, mach, geeForce = 1;
    public Vector3d srf_velocity;
    /// <summary>The pilot's controls; the host may share one object with FlightInputHandler.state.</summary>
    public FlightCtrlState ctrlState = new FlightCtrlState();

    public bool LandedOrSplashed => situation == Situations.LANDED || situation == Situations.SPLASHED || situation == Situations.PRELAUNCH;
    public Transform ReferenceTransform => rootPart != null ? rootPart.transform : transform;
    /// <summary>
    /// CoM is just the vessel's own position here; the game's vessel computes it from its parts'
    /// masses.
    /// </summary>
    public Vector3 CoM => transform.position;
    public Vector3d GetSrfVelocity() { return srf_velocity; }

    void Awake() { FlightGlobals.Vessels.Add(this); FlightGlobals.VesselsLoaded.Add(this); }

    void OnDestroy()
    {
        FlightGlobals.Vessels.Remove(this);
        FlightGlobals.VesselsLoaded.Remove(this);
        if (ReferenceEquals(FlightGlobals.ActiveVessel, this)) FlightGlobals.ActiveVessel = null;
    }
}

public class FlightCtrlState
{
    public float mainThrottle, pitch, yaw, roll;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}
