/*
 * Serializable pairing of a particle effect with ice cream data.
 */
using System;

[Serializable]
public struct IceCreamCustomData
{
    public BaseParticle particle;
    public IceCreamData iceCreamData;
}
