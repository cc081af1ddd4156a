using HawkNetworking;
using System;

/// <summary>
/// One formula: a liquid, an ore and a vegetable. Two packages are equal when all three match, so a
/// container's package can be checked against the whiteboard's or a mission's recipe.
/// </summary>
[Serializable]
public class SciencePackage : IHawkMessage, IEquatable<SciencePackage>
{
    public ScienceLiquid scienceLiquid;
    public ScienceOre scienceOre;
    public ScienceVegitable scienceVegitable;

    public void Deserialize(HawkNetReader reader)
    {
        scienceLiquid = (ScienceLiquid)reader.ReadByte();
        scienceOre = (ScienceOre)reader.ReadByte();
        scienceVegitable = (ScienceVegitable)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)scienceLiquid);
        writer.Write((byte)scienceOre);
        writer.Write((byte)scienceVegitable);
    }

    public bool Equals(SciencePackage other)
    {
        return other is not null && scienceLiquid == other.scienceLiquid && scienceOre == other.scienceOre && scienceVegitable == other.scienceVegitable;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as SciencePackage);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(scienceLiquid, scienceOre, scienceVegitable);
    }

    public static bool operator ==(SciencePackage a, SciencePackage b)
    {
        return a is null ? b is null : a.Equals(b);
    }

    public static bool operator !=(SciencePackage a, SciencePackage b)
    {
        return !(a == b);
    }
}
