/*
 * Maps an ore type to its processing particle effect.
 */
using System;

[Serializable]
public struct ProcessingOreParticle
{
    public MineOreType mineOreType;
    public BaseParticle processParticle;
}
