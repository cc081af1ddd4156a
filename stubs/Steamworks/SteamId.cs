// Stand-in for Steamworks.SteamId and Steamworks.AppId (Steam is not here): 64-bit account and 32-bit app ids.
using System;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;

        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct AppId
    {
        public uint Value;
        public static explicit operator int(AppId value) => (int)value.Value;
    }

    /// <summary>
    /// Empty here; Steamworks' Result lists the API's result codes, such as OK.
    /// </summary>
    public enum Result : int
    {
    }
}
