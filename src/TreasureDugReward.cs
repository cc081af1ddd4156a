using System;

/// <summary>
/// One thing that comes out of a dug treasure mound.
/// </summary>
[Serializable]
public class TreasureDugReward
{
    public DynamicObject dynamicObjectPrefab;
}
