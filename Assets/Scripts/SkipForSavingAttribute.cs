/*
 * Marker attribute, allowed only on fields, carrying no data.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public class SkipForSavingAttribute : Attribute
{
}
