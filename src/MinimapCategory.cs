/*
 * These flags give one bit per minimap category, seven in all.
 */
using System;

[Flags]
public enum MinimapCategory
{
    Player = 1 << 0,
    Jobs = 1 << 1,
    ActiveJob = 1 << 2,
    Shop = 1 << 3,
    Gameplay = 1 << 4,
    Waypoint = 1 << 5,
    Mission = 1 << 6
}
