/*
 * Groups a renderer, camera focus and particle as one inspector-editable serialized entry.
 */
using UnityEngine;

[System.Serializable]
public class JellyManBasementCarWheel
{
    public Renderer renderer;
    public CameraFocusTransition cameraFocus;
    public BaseParticle particle;
}
