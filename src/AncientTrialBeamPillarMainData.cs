/*
 * Pairs an expected pillar type with the renderers and the particle it lights. A glow fade writes
 * an emissive strength into a property block that is created on first use and applied to every
 * renderer.
 */
using System.Collections;
using UnityEngine;

[System.Serializable]
public class AncientTrialBeamPillarMainData
{
    public AncientTrialBeamPillarType correctType;
    public Renderer[] renderers;
    public MaterialPropertyBlock propertyBlock;
    public BaseParticle particle;

    private static int Shader_PropertyID_EmissiveStrength = Shader.PropertyToID("_EmissiveStrength");

    public IEnumerator AnimateGlow(float targetGlow, float seconds)
    {
        float time = Time.time;
        float lerpTime = 0f;
        // The fade starts from the last value written through SetGlow.
        float currentGlow = GetGlow();
        // A target of exactly zero stops the particle before the fade begins. Any positive target
        // plays the particle after the fade ends.
        if (targetGlow == 0f && particle)
        {
            particle.Stop();
        }
        while (lerpTime <= 1f)
        {
            yield return null;
            lerpTime = (Time.time - time) / seconds;
            float actualLerp = Mathf.Lerp(currentGlow, targetGlow, lerpTime);
            SetGlow(actualLerp);
        }
        if (targetGlow > 0f && particle)
        {
            particle.Play();
        }
    }

    public void SetGlow(float glow)
    {
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }
        propertyBlock.SetFloat(Shader_PropertyID_EmissiveStrength, glow);
        for (int i = 0; i < renderers.Length; i++)
        {
            // No material index is given, so the values apply to the whole renderer rather than to
            // one material slot.
            renderers[i].SetPropertyBlock(propertyBlock);
        }
    }

    public float GetGlow()
    {
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }
        return propertyBlock.GetFloat(Shader_PropertyID_EmissiveStrength);
    }
}
