using System;

/// <summary>
/// A pose an NPC plays on arriving at a wait node, and how long it stays before walking on.
/// </summary>
[Serializable]
public class NPCNavigationWaitData
{
    public NPCAnimation npcAnimation;
    /// <summary>
    /// Seconds.
    /// </summary>
    public float arriveWaitTime = 1.0f;
}
