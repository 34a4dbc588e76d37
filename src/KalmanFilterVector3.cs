using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A Kalman filter for smoothing noisy Vector3 values, using a single gain for all components.
/// </summary>
public class KalmanFilterVector3
{
    public const float DEFAULT_Q = 0.000001f;
    public const float DEFAULT_R = 0.01f;
    public const float DEFAULT_P = 1f;
    private float q;
    private float r;
    private Vector3 x;

    private float k;

    /* --- Constructor --- */
    public KalmanFilterVector3() : this(DEFAULT_Q, DEFAULT_R)
    {
    }

    public KalmanFilterVector3(float aQ = DEFAULT_Q, float aR = DEFAULT_R)
    {
        q = aQ;
        r = aR;
    }

    private float p = DEFAULT_P;

    /// <summary>
    /// Filter a new value
    /// </summary>
    public Vector3 Update(Vector3 measurement, float? newQ = null, float? newR = null)
    {
        // A new q or r stays in effect for all later calls, not just this one.
        if (newQ != null && q != newQ)
        {
            q = (float)newQ;
        }
        if (newR != null && r != newR)
        {
            r = (float)newR;
        }

        // One scalar gain applies to all three components. With the defaults the first call gives
        // k≈0.990 and p≈0.0099, and the second gives k≈0.497.
        k = (p + q) / (p + q + r);
        p = (r * (p + q)) / (r + p + q);

        var updateValue = x + (measurement - x) * k;
        x = updateValue;
        return updateValue;
    }

    /// <summary>
    /// Filter a collection of values. If the items are <b>newest first</b> then
    /// you must pass parameter <b>areMeasurementsNewestFirst<b> as <b>true</b>
    /// so that the measurements are filtered in the correct order.
    /// </summary>
    public Vector3 Update(List<Vector3> measurements, bool areMeasurementsNewestFirst = false, float? newQ = null, float? newR = null)
    {
        // An empty list leaves the state unchanged and returns Vector3.zero.
        var updateValue = Vector3.zero;
        int i = areMeasurementsNewestFirst ? measurements.Count - 1 : 0;
        while (i < measurements.Count && i >= 0)
        {
            updateValue = Update(measurements[i], newQ, newR);

            if (areMeasurementsNewestFirst) { i--; } else { i++; }
        }
        return updateValue;
    }

    public void Reset()
    {
        // q and r keep their current values.
        p = DEFAULT_P;
        x = Vector3.zero;
        k = 0;
    }
}
