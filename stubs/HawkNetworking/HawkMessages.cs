// Stand-in for the HawkNetworking message types (the maker's networking library is not here): IHawkMessage and
// the helpers that turn a message into bytes and back, synchronously ("Thread" variants finish at once).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    public interface IHawkMessage
    {
        void Serialize(HawkNetWriter writer);
        void Deserialize(HawkNetReader reader);
    }

    public delegate void ActionRef<T>(ref T item);

    public delegate void OnThreadSerialized(ArraySegment<byte> data);

    public delegate void OnThreadDeserialized(IHawkMessage message);

    /// <summary>A list of messages written as a count and then each message in place.</summary>
    [Serializable]
    public class HawkMessageList<T> : List<T>, IHawkMessage where T : IHawkMessage, new()
    {
        public HawkMessageList() { }

        public HawkMessageList(int capacity) : base(capacity) { }

        public HawkMessageList(IEnumerable<T> collection) : base(collection) { }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(Count);
            for (int i = 0; i < Count; i++)
            {
                this[i].Serialize(writer);
            }
        }

        public void Deserialize(HawkNetReader reader) => Deserialize(reader, null);

        /// <summary>Reads the list; <paramref name="preDeserialize"/> sees each new element before it reads itself.</summary>
        public void Deserialize(HawkNetReader reader, ActionRef<T> preDeserialize)
        {
            Clear();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                T item = new T();
                preDeserialize?.Invoke(ref item);
                item.Deserialize(reader);
                Add(item);
            }
        }
    }

    /// <summary>A Vector3 as a message.</summary>
    [Serializable]
    public struct HawkVector3Type : IHawkMessage
    {
        public Vector3 value;

        public HawkVector3Type(Vector3 value) => this.value = value;

        public void Serialize(HawkNetWriter writer) => writer.Write(value);

        public void Deserialize(HawkNetReader reader) => value = reader.ReadVector3();

        public static implicit operator Vector3(HawkVector3Type v) => v.value;

        public static implicit operator HawkVector3Type(Vector3 v) => new HawkVector3Type(v);
    }

    /// <summary>What a server tells about itself.</summary>
    public class HawkServerInformationMessage : IHawkMessage
    {
        public string serverName = "";
        public string serverVersion = "";
        public int maxPlayers;

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(serverName);
            writer.Write(serverVersion);
            writer.Write(maxPlayers);
        }

        public void Deserialize(HawkNetReader reader)
        {
            serverName = reader.ReadString();
            serverVersion = reader.ReadString();
            maxPlayers = reader.ReadInt32();
        }
    }

    public static class SerializerDeserializerExtensions
    {
        /// <summary>A copy of the bytes that stays valid after the reader's buffer is reused.</summary>
        public static ArraySegment<byte> Copy(this byte[] data)
        {
            return new ArraySegment<byte>((byte[])data.Clone());
        }

        /// <summary>The message's bytes (a fresh copy, safe to keep).</summary>
        public static ArraySegment<byte> SerializeNonAlloc(this IHawkMessage message)
        {
            HawkNetWriter writer = new HawkNetWriter();
            message.Serialize(writer);
            return writer.AsArraySegment();
        }

        public static T Deserialize<T>(this ArraySegment<byte> data) where T : IHawkMessage, new()
        {
            T message = new T();
            message.Deserialize(new HawkNetReader(data));
            return message;
        }

        public static T Deserialize<T>(this byte[] data) where T : IHawkMessage, new() => Deserialize<T>(new ArraySegment<byte>(data));

        public static void Deserialize<T>(this ArraySegment<byte> data, ref T message) where T : IHawkMessage
        {
            message.Deserialize(new HawkNetReader(data));
        }

        public static void Deserialize<T>(this byte[] data, ref T message) where T : IHawkMessage => Deserialize(new ArraySegment<byte>(data), ref message);

        /// <summary>Reads the bytes into <paramref name="message"/> and returns it (for a struct, the filled copy).</summary>
        public static T Deserialize<T>(this T message, ArraySegment<byte> data) where T : IHawkMessage
        {
            message.Deserialize(new HawkNetReader(data));
            return message;
        }

        /// <summary>Makes an instance of <paramref name="messageType"/> (an IHawkMessage with a parameterless constructor) from the bytes.</summary>
        public static IHawkMessage Deserialize(ArraySegment<byte> data, Type messageType)
        {
            IHawkMessage message = (IHawkMessage)Activator.CreateInstance(messageType);
            message.Deserialize(new HawkNetReader(data));
            return message;
        }

        /// <summary>Serializes now and hands the bytes to <paramref name="callback"/> at once.</summary>
        public static void SerializeThread(this IHawkMessage message, OnThreadSerialized callback, bool bCallbackOnMainThread)
        {
            ArraySegment<byte> data = message.SerializeNonAlloc();
            callback?.Invoke(data);
        }

        /// <summary>Reads the bytes into <paramref name="message"/> now and hands it to <paramref name="callback"/> at once.</summary>
        public static void DeserializeThread(this ArraySegment<byte> data, IHawkMessage message, OnThreadDeserialized callback, bool bCallbackOnMainThread)
        {
            message.Deserialize(new HawkNetReader(data));
            callback?.Invoke(message);
        }

        public static void DeserializeThread(this byte[] data, IHawkMessage message, OnThreadDeserialized callback, bool bCallbackOnMainThread)
        {
            DeserializeThread(new ArraySegment<byte>(data), message, callback, bCallbackOnMainThread);
        }
    }
}
