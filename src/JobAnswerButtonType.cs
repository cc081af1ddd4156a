/*
 * These flags give one bit to each of four answer buttons, A to D.
 */
using System;

[Flags]
public enum JobAnswerButtonType
{
    A = 1 << 0,
    B = 1 << 1,
    C = 1 << 2,
    D = 1 << 3
}
