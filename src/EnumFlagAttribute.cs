using UnityEngine;

/// <summary>
/// Marks a [Flags] enum field so the inspector lets several values be ticked at once.
/// </summary>
public class EnumFlagAttribute : PropertyAttribute
{
}
