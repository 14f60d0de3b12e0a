// Stand-in for the game (Assembly-CSharp): double vectors, Kepler orbits about a body, the orbit's
// driver and line renderer, scaled space and the universal time.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }

    public static explicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
}

// A body at a fixed position; orbits are about it.
public class CelestialBody
{
    public string name = "";
    public Vector3d position;
    public double Radius;
    public double gravParameter;
}

// A Kepler orbit. Angles inclination, LAN and argumentOfPeriapsis are in degrees,
// meanAnomalyAtEpoch in radians, lengths in metres, times in seconds.
public class Orbit
{
    public double semiMajorAxis;
    public double eccentricity;
    public double inclination;
    public double LAN;
    public double argumentOfPeriapsis;
    public double meanAnomalyAtEpoch;
    public double epoch;
    public CelestialBody referenceBody;
    // Time to the next patch change; none for an orbit that stays about its body.
    public double timeToTransition1 = double.PositiveInfinity;
    public double StartUT;

    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan;
        argumentOfPeriapsis = argPe; meanAnomalyAtEpoch = mEp; epoch = t; referenceBody = body;
    }

    private double MeanMotion
    {
        get { double a = Math.Abs(semiMajorAxis); return Math.Sqrt(referenceBody.gravParameter / (a * a * a)); }
    }

    public double period
    {
        get { return eccentricity < 1 ? 2 * Math.PI / MeanMotion : double.PositiveInfinity; }
    }

    // The world position at that time: the body's position plus the position on the orbit.
    public Vector3d getPositionAtUT(double UT)
    {
        return referenceBody.position + getRelativePositionAtUT(UT);
    }

    public Vector3d getRelativePositionAtUT(double UT)
    {
        double e = eccentricity, a = semiMajorAxis;
        double M = meanAnomalyAtEpoch + MeanMotion * (UT - epoch);
        double px, py;
        if (e < 1)
        {
            // Kepler's equation M = E - e sin E, by Newton's method.
            M = M % (2 * Math.PI);
            double E = e > 0.8 ? Math.PI * Math.Sign(M == 0 ? 1 : M) : M;
            for (int i = 0; i < 50; i++)
            {
                double d = (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
                E -= d;
                if (Math.Abs(d) < 1e-12) break;
            }
            px = a * (Math.Cos(E) - e);
            py = a * Math.Sqrt(1 - e * e) * Math.Sin(E);
        }
        else
        {
            // Hyperbolic: M = e sinh H - H, with a negative.
            double H = Math.Log(2 * Math.Abs(M) / e + 1.8) * Math.Sign(M == 0 ? 1 : M);
            for (int i = 0; i < 50; i++)
            {
                double d = (e * Math.Sinh(H) - H - M) / (e * Math.Cosh(H) - 1);
                H -= d;
                if (Math.Abs(d) < 1e-12) break;
            }
            px = a * (Math.Cosh(H) - e);
            py = -a * Math.Sqrt(e * e - 1) * Math.Sinh(H);
        }

        // Perifocal to the reference frame: argument of periapsis, inclination, then LAN.
        double w = argumentOfPeriapsis * Math.PI / 180, inc = inclination * Math.PI / 180, lan = LAN * Math.PI / 180;
        double cw = Math.Cos(w), sw = Math.Sin(w), ci = Math.Cos(inc), si = Math.Sin(inc), cl = Math.Cos(lan), sl = Math.Sin(lan);
        double X = (cl * cw - sl * sw * ci) * px + (-cl * sw - sl * cw * ci) * py;
        double Y = (sl * cw + cl * sw * ci) * px + (-sl * sw + cl * cw * ci) * py;
        double Z = (sw * si) * px + (cw * si) * py;
        // The reference plane is the world's x-z plane, y up.
        return new Vector3d(X, Z, Y);
    }
}

// Drives a vessel along its orbit; its colour is the orbit line's.
public class OrbitDriver
{
    public Orbit orbit;
    public Color orbitColor = Color.white;
}

// The stock orbit line: how it draws, whether it has the focus and whether the mouse is over it.
public class OrbitRendererBase
{
    public enum DrawMode
    {
        OFF,
        REDRAW_ONLY,
        REDRAW_AND_RECALCULATE
    }

    public DrawMode drawMode = DrawMode.REDRAW_AND_RECALCULATE;
    public bool isFocused;
    public bool mouseOver;
}

// The map is drawn in scaled space, 6000 times smaller than the world.
public static class ScaledSpace
{
    public static float ScaleFactor { get { return 6000f; } }
    public static float InverseScaleFactor { get { return 1f / 6000f; } }

    public static Vector3d LocalToScaledSpace(Vector3d p) { return p * (1.0 / 6000.0); }
}

// The universal time, set by the host.
public static class Planetarium
{
    public static double UniversalTime;

    public static double GetUniversalTime() { return UniversalTime; }
}
