/*
 * Marks a trigger volume as a tunnel with a reverb flag and an id, and forwards enter and exit
 * overlaps to the TunnelComponent on the other collider's object.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TunnelTrigger : MonoBehaviour
{
    [SerializeField] private bool bUseReverb = true;
    [SerializeField] private byte tunnelid = 0;

    /// <summary>
    /// Editor reset puts the object on the Tunnel layer, marks it static and turns every collider
    /// on it into a trigger.
    /// </summary>
    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("Tunnel");

        gameObject.isStatic = true;

        foreach (var collider in GetComponents<Collider>())
        {
            collider.isTrigger = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Colliders whose object has no TunnelComponent are ignored.
        var tunnelComponent = other.GetComponent<TunnelComponent>();
        if (tunnelComponent != null)
        {
            tunnelComponent.OnEnteredTunnel(this);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        var tunnelComponent = other.GetComponent<TunnelComponent>();
        if (tunnelComponent != null)
        {
            tunnelComponent.OnExitedTunnel(this);
        }
    }

    public bool IsUseReverb()
    {
        return bUseReverb;
    }

    public byte GetTunnelID()
    {
        return tunnelid;
    }
}
