/*
 * Copies a sibling PropColour's colour onto the start colour and trail gradient of each listed
 * particle system, once in Start and again on every colour change.
 */
using UnityEngine;

public class PropColourParticle : MonoBehaviour
{
    [SerializeField]
    private ParticleSystem[] particleSystems;

    private void Start()
    {
        PropColour propColour = GetComponent<PropColour>();
        OnColourChanged(propColour.GetPrimaryColor());

        propColour.onColourChanged += OnColourChanged;
    }

    private void Reset()
    {
        // Adds a PropColour when this component is added or reset in the editor, since Start reads
        // one from the same GameObject.
        if (!GetComponent<PropColour>())
        {
            this.gameObject.AddComponent<PropColour>();
        }
    }

    private void OnColourChanged(Color color)
    {
        for (int i = 0; i < particleSystems.Length; i++)
        {
            ParticleSystem.MainModule mainModule = particleSystems[i].main;
            mainModule.startColor = color;

            ParticleSystem.TrailModule trailModule = particleSystems[i].trails;
            // The trail colour becomes a constant gradient of the single colour.
            trailModule.colorOverLifetime = new ParticleSystem.MinMaxGradient(color);
        }
    }
}
