/*
 * Serializable ranges over floats and over ints, each testing membership with or without its
 * endpoints, clamping with Mathf.Clamp and picking a random value with UnityEngine.Random.Range.
 */
using System;
using UnityEngine;

[System.Serializable]
public struct MinMax
{
    public float min;
    public float max;

    public MinMax(float min, float max)
    {
        this.min = min;
        this.max = max;
    }

    /// <summary>
    /// With min 0 and max 5, a value of 5 passes by default but fails when excludeLimits is true.
    /// </summary>
    public bool Contains(float value, bool excludeLimits = false)
    {
        if (!excludeLimits)
            return value >= min && value <= max;
        else
            return value > min && value < max;
    }

    public float Clamp(float value)
    {
        return Mathf.Clamp(value, min, max);
    }

    public float RandomInRange()
    {
        return UnityEngine.Random.Range(min, max);
    }
}

[System.Serializable]
public struct MinMaxInt
{
    public int min;
    public int max;
    public MinMaxInt(int min, int max)
    {
        this.min = min;
        this.max = max;
    }

    public bool Contains(int value, bool excludeLimits = false)
    {
        if (!excludeLimits)
            return value >= min && value <= max;
        else
            return value > min && value < max;
    }

    public int Clamp(int value)
    {
        return Mathf.Clamp(value, min, max);
    }
    /// <summary>
    /// The int overload of Random.Range excludes max, so min 1 and max 4 yields 1, 2 or 3, while
    /// the float version above can return max.
    /// </summary>
    public int RandomInRange()
    {
        return UnityEngine.Random.Range(min, max);
    }
}
