/// <summary>
/// Inspector settings for lightning: minimum and maximum strike and sky-flash frequencies, a hit
/// chance limited to 0–1, and ground particles.
/// </summary>
[System.Serializable]
public class ThunderData
{
    public float minLightingStrikeFrequency;
    public float maxLightingStrikeFrequency;
    public float minLightingSkyFrequency;
    public float maxLightingSkyFrequency;
    [UnityEngine.Range(0.0f, 1.0f)] 
    public float chanceToGetHit;
    public BaseParticle[] groundLightingParticles;
}
