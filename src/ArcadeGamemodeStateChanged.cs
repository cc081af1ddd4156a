/*
 * Carries a gamemode state and the timestep at which it changed. The state goes on the wire as one
 * byte, followed by the timestep as a 64-bit value, and both are read back in that same order.
 */
using HawkNetworking;
using UnityEngine;

public class ArcadeGamemodeStateChanged : IHawkMessage
{
    public GamemodeState state;
    public ulong changedTimestep;

    public virtual void Deserialize(HawkNetReader reader)
    {
        this.state = (GamemodeState)reader.ReadByte();
        this.changedTimestep = reader.ReadUInt64();
    }

    public virtual void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)this.state);
        writer.Write(this.changedTimestep);
    }
}
