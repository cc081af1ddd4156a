/*
 * Bundles the transform sync messages of several objects under a 16-bit id, writing the id and
 * then the list, and reading them back in the same order.
 */
using System;
using UnityEngine;
using HawkNetworking;

public class WorldTransformsSyncMessage : IHawkMessage, ICloneable
{
    public ushort uniqueid;
    public HawkMessageList<TransformsSyncMessage> transformMessages = new HawkMessageList<TransformsSyncMessage>();

    public object Clone()
    {
        WorldTransformsSyncMessage message = new WorldTransformsSyncMessage();

        message.uniqueid = uniqueid;

        message.transformMessages.Capacity = transformMessages.Count;
        for (int i = 0; i < transformMessages.Count; i++)
        {
            // Each nested message is cloned, so its entries point to their own copy rather than to
            // the source.
            message.transformMessages.Add(transformMessages[i].Clone() as TransformsSyncMessage);
        }

        return message;
    }

    public void Deserialize(HawkNetReader reader)
    {
        uniqueid = reader.ReadUInt16();
        transformMessages.Clear();
        transformMessages.Deserialize(reader);
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(uniqueid);
        transformMessages.Serialize(writer);
    }
}
