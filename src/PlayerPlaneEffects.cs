/*
 * Turns the plane's air trails on when the movement component reports a speed of 20 or more, and
 * off below that.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerPlaneEffects : MonoBehaviour
{
    [SerializeField] TrailRenderer[] airTrailRenderers;

    protected PlayerPlane playerPlane;
    protected PlayerPlaneMovement playerPlaneMovement;
    protected HawkNetworkObject networkObject;

    protected virtual void Awake()
    {
        this.playerPlane = GetComponent<PlayerPlane>();
        // Hooks into the plane's network start and RPC registration callbacks, since this
        // component is a plain MonoBehaviour.
        this.playerPlane.networkStart.AddCallback(NetworkStart);
        this.playerPlane.registerRPCs.AddCallback(RegisterRPCs);

        this.playerPlaneMovement = GetComponent<PlayerPlaneMovement>();
        if (this.playerPlaneMovement)
        {
            this.playerPlaneMovement.onCurrentSpeedUpdated += OnCurrentSpeedUpdated;
        }

        SetAirTrailEmitting(false);
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {}

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
	{
        this.networkObject = this.playerPlane.networkObject;
	}

    public virtual void OnCurrentSpeedUpdated(float currentSpeed)
    {
        // Example: 19.9 stops the trails, while 20 or more starts them.
        bool bShouldEmitAircTrail = currentSpeed >= 20f;

        SetAirTrailEmitting(bShouldEmitAircTrail);
    }

    protected void SetAirTrailEmitting(bool bEmitting)
    {
        if(airTrailRenderers == null || airTrailRenderers.Length == 0)
            return;
        
        // All renderers are always set together, so the first one's state stands for the whole
        // set, and an unchanged request skips the loop.
        if(airTrailRenderers[0].emitting == bEmitting)
            return;
        
        foreach(TrailRenderer trailRenderer in airTrailRenderers)
        {
            trailRenderer.emitting = bEmitting;
        }
    }
}
