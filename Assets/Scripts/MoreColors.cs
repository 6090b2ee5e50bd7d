/*
 * Shared colour constants, so that reports and UI use the same shades. Each one is built with
 * Unity's three-argument Color constructor: red, green and blue in the 0–1 range, with alpha left
 * at 1, fully opaque.
 */
using UnityEngine;

/// <summary>
/// Named colours beyond Unity's Color presets, for event reports, floating texts, move hints and UI warnings.
/// </summary>
public static class MoreColors
{
    /// <summary>
    /// Darker than Unity's Color.red (1, 0, 0); callers get this one only through MoreColors.red.
    /// </summary>
    public static readonly Color red = new Color(0.9f, 0.15f, 0.15f);
    public static readonly Color lightRed = new Color(1f, 0.45f, 0.45f);
    public static readonly Color warningRed = new Color(1f, 0.3f, 0.25f);
    public static readonly Color coral = new Color(1f, 0.5f, 0.31f);
    public static readonly Color orange = new Color(1f, 0.65f, 0f);
    public static readonly Color darkOrange = new Color(1f, 0.55f, 0f);
    public static readonly Color warningOrange = new Color(1f, 0.6f, 0.1f);
    public static readonly Color pastelOrange = new Color(1f, 0.7f, 0.4f);
    public static readonly Color pastelYellow = new Color(1f, 0.95f, 0.6f);
    public static readonly Color green = new Color(0.2f, 0.75f, 0.2f);
    public static readonly Color neonGreen = new Color(0.22f, 1f, 0.08f);
    public static readonly Color pastelGreen = new Color(0.6f, 0.9f, 0.6f);
    /// <summary>
    /// The colour of the missionary conversion reports.
    /// </summary>
    public static readonly Color aqua = new Color(0f, 1f, 1f);
    public static readonly Color lightBlue = new Color(0.68f, 0.85f, 0.9f);
    public static readonly Color pastelBlue = new Color(0.65f, 0.78f, 0.95f);
    public static readonly Color magenta = new Color(1f, 0f, 1f);
    public static readonly Color pastelMagenta = new Color(0.95f, 0.6f, 0.9f);
    /// <summary>
    /// The colour of the trade consulate reports, both success and failure.
    /// </summary>
    public static readonly Color pastelPink = new Color(1f, 0.75f, 0.8f);
}
