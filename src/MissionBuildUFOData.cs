/*
 * Saved progress for a part-collecting mission, kept as a MissionBuildUFOPart bit set: CollectPart
 * sets bits, UncollectPart clears them, and HasPart is true if any of the passed bits is set.
 */
using System;

[Serializable]
public class MissionBuildUFOData : WorldMissionSaveData
{
    public MissionBuildUFOPart collectedParts;
    public bool bInitial = false;

    public bool HasCollectedThemAll()
    {
        // True only when each of the Keys, Battery, Fuse and Fuel bits is set; any other bits are
        // ignored.
        return
            (collectedParts & MissionBuildUFOPart.Keys) != 0 &&
            (collectedParts & MissionBuildUFOPart.Battery) != 0 &&
            (collectedParts & MissionBuildUFOPart.Fuse) != 0 &&
            (collectedParts & MissionBuildUFOPart.Fuel) != 0;
    }

    public bool HasPart(MissionBuildUFOPart part)
    {
        return (collectedParts & part) != 0;
    }

    public void CollectPart(MissionBuildUFOPart part)
    {
        collectedParts |= part;
    }

    public void UncollectPart(MissionBuildUFOPart part)
    {
        collectedParts &= ~part;
    }

    public void Reset()
    {
        collectedParts = 0;
    }
}
