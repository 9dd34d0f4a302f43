// A stand-in for the game's API: the vessel and its orbit, the bodies, the flight scene's globals
// and the game database, with only the members that the mod's modules call and that the example
// needs to play the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public Vector3d xzy => new Vector3d(x, z, y);
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public static double Magnitude(Vector3d v) => v.magnitude;
    public static Vector3d Normalize(Vector3d v) => v * (1 / v.magnitude);
    public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.x * d, v.y * d, v.z * d);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

public class FlightCtrlState
{
    public float mainThrottle;
}

public class Orbit
{
    public Vector3d pos;
    public Vector3d vel;
    public CelestialBody referenceBody;

    public double radius => pos.magnitude;

    public Vector3d GetRelativeVel()
    {
        return vel;
    }

    /// <summary>
    /// Here UT is ignored and the vectors are only stored, so the orbit never moves with time. The
    /// game's Orbit derives orbital elements from them and moves along them.
    /// </summary>
    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    {
        this.pos = pos;
        this.vel = vel;
        referenceBody = refBody;
    }
}

public class CelestialBody
{
    public double Radius;
    public double gravParameter;
    public Orbit orbit;

    public CelestialBody referenceBody => orbit?.referenceBody ?? this;
}

public class Vessel : Component
{
    public List<Part> parts = new List<Part>();
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public Orbit orbit;
    public bool packed;

    public Vessel()
    {
        gameObject = new GameObject();
    }

    public CelestialBody mainBody => orbit.referenceBody;

    public Vector3 GetFwdVector()
    {
        return transform.up;
    }

    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount)
    {
        Part.Totals(parts, id, out amount, out maxAmount);
    }

    public double RequestResource(Part part, int id, double demand, bool usePriority)
    {
        // The part and usePriority are ignored here: the demand is spread over every part of the
        // ship in part order.
        return Part.Move(parts, id, demand);
    }

    public void GoOnRails()
    {
        packed = true;
    }

    public void GoOffRails()
    {
        packed = false;
        // As the engine's messages do: every module that declares OnUnpack is told.
        foreach (var module in parts.SelectMany(p => p.Modules))
        {
            var onUnpack = module.GetType().GetMethod("OnUnpack", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            onUnpack?.Invoke(module, null);
        }
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
}

public class Game
{
    public double UniversalTime;
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
    public static bool LoadedSceneIsEditor;
    public static Game CurrentGame = new Game();
}

public class TimeWarp
{
    public enum Modes
    {
        HIGH,
        LOW
    }

    public static float fixedDeltaTime = 0.02f;
    public static float CurrentRate = 1f;
    public static int CurrentRateIndex;
    public static Modes WarpMode;
}

public static class FlightInputHandler
{
    public static FlightCtrlState state = new FlightCtrlState();
}

public static class FloatingOrigin
{
    public static Vector3d offset;
    public static double distanceShifted;

    public static void SetOutOfFrameOffset(Vector3d offset)
    {
        FloatingOrigin.offset = offset;
        distanceShifted += offset.magnitude;
    }
}

public static class ScreenMessages
{
    public static void PostScreenMessage(string message)
    {
        Console.WriteLine(message);
    }
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    public AudioClip GetAudioClip(string url)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "GameData", url);
        return File.Exists(path + ".wav") || File.Exists(path + ".ogg") ? new AudioClip { name = url } : null;
    }
}
