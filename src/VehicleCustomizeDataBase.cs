/*
 * Defines the customisation messages exchanged over the network; the colour data writes its base
 * fields first and then the primary colour, and reads them back in the same order.
 */
using System;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class VehicleCustomizeDataBase : IHawkMessage
{
    public virtual void Deserialize(HawkNetReader reader)
    {
    }

    public virtual void Serialize(HawkNetWriter writer)
    {
    }
}

[Serializable]
public class VehicleCustomizeColourData : VehicleCustomizeData
{
    /// <summary>
    /// Stays white until an import or export sets it.
    /// </summary>
    public SerializableColor primaryColor = Color.white;

    public override void Deserialize(HawkNetReader reader)
    {
        base.Deserialize(reader);

        primaryColor = reader.ReadColor();
    }

    public override void Serialize(HawkNetWriter writer)
    {
        base.Serialize(writer);

        writer.Write(primaryColor);
    }
}
