/*
 * Serializes transform updates for one network object. A header holds the object id and the
 * rotation compression mode, followed by a list of per-transform entries. Each entry writes its
 * four flags first, then only the fields those flags select. Each entry reads the compression mode
 * through its parent reference, so parent must be set before an entry is serialized or
 * deserialized. PreDeserialize sets parent on each entry as the list is read, and Clone sets it on
 * the copies.
 */
using System;
using UnityEngine;
using HawkNetworking;

public class TransformsSyncMessage : IHawkMessage, ICloneable
{
    public uint networkObjectid;
    public NetworkCrusherCompression rotationCompression;
    public HawkMessageList<TransformMessage> transformsMessages = new HawkMessageList<TransformMessage>();
    /// <summary>
    /// Created once in the constructor and reused by every Deserialize, so each entry that is read
    /// gets this message as its parent.
    /// </summary>
    ActionRef<TransformMessage> preDeserialize;

    public TransformsSyncMessage()
    {
        preDeserialize = new ActionRef<TransformMessage>(PreDeserialize);
    }

    public object Clone()
    {
        TransformsSyncMessage message = new TransformsSyncMessage();

        message.networkObjectid = networkObjectid;
        message.rotationCompression = rotationCompression;

        message.transformsMessages.Capacity = transformsMessages.Count;
        for (int i = 0; i < transformsMessages.Count; i++)
        {
            // TransformMessage is a struct, so this is a copy. Setting parent on it points the
            // clone's entry at the new message and leaves the original unchanged.
            TransformMessage transformMessage = transformsMessages[i];
            transformMessage.parent = message;
            message.transformsMessages.Add(transformMessage);
        }

        return message;
    }

    void PreDeserialize(ref TransformMessage message)
    {
        message.parent = this;
    }

    public void Deserialize(HawkNetReader reader)
    {
        networkObjectid = reader.ReadPackedUInt32();
        // Stored as a single byte, matching the write in Serialize.
        rotationCompression = (NetworkCrusherCompression)reader.ReadByte();
        // Cleared so that reading replaces earlier entries rather than appending to them.
        transformsMessages.Clear();
        transformsMessages.Deserialize(reader, preDeserialize);
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WritePackedUInt32(networkObjectid);
        writer.Write((byte)rotationCompression);
        transformsMessages.Serialize(writer);
    }
}

public struct TransformMessage : IHawkMessage
{
    public bool bSyncPosition;
    public bool bSyncRotation;
    public bool bSyncScale;
    public bool bIsParent;
    public Vector3 position;
    public Quaternion rotation;
    public Vector3 scale;
    public TransformsSyncMessage parent;

    public void Deserialize(HawkNetReader reader)
    {
        bSyncPosition = reader.ReadBoolean();
        bSyncRotation = reader.ReadBoolean();
        bSyncScale    = reader.ReadBoolean();
        bIsParent     = reader.ReadBoolean();

        if (bSyncPosition)
        {
            position = reader.ReadCompressedPosition(!bIsParent);
        }

        if (bSyncRotation)
        {
            rotation = reader.ReadCompressedQuaternion(parent.rotationCompression);
        }

        if (bSyncScale)
        {
            scale = reader.ReadCompressedScale();
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(bSyncPosition);
        writer.Write(bSyncRotation);
        writer.Write(bSyncScale);
        writer.Write(bIsParent);

        if (bSyncPosition)
        {
            writer.WriteCompressedPosition(position, !bIsParent);
        }

        if (bSyncRotation)
        {
            writer.WriteCompressedQuaternion(parent.rotationCompression, rotation);
        }

        if (bSyncScale)
        {
            writer.WriteCompressedScale(scale);
        }
    }
}
