/*
 * These flags name up to four material slots as bits, and None, which is zero, means no slot.
 */
using System;

[Flags]
public enum ClothingMaterialIndex
{
    None = 0,
    Material_0 = 1 << 0,
    Material_1 = 1 << 1,
    Material_2 = 1 << 2,
    Material_3 = 1 << 3
}
