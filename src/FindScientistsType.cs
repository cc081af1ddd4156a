/*
 * These flags give one bit per scientist, four in all, and can be combined into a mask.
 */
using System;

[Flags]
public enum FindScientistsType
{
    Scientist_1 = 1 << 0,
    Scientist_2 = 1 << 1,
    Scientist_3 = 1 << 2,
    Scientist_4 = 1 << 3
}
