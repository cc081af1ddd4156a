/*
 * These flags give one bit to each of four UFO parts.
 */
using System;

[Flags]
public enum MissionBuildUFOPart
{
    Keys = 1 << 0,
    Battery = 1 << 1,
    Fuse = 1 << 2,
    Fuel = 1 << 3
}
