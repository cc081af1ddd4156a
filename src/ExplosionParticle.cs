using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// An explosion effect that also explodes: on the server, every IExplode within its radius gets
/// an ExplodeData centred on it, with this object as the source.
/// </summary>
public class ExplosionParticle : BaseParticle
{
    [SerializeField]
    private float radius = 5.0f;

    [SerializeField]
    private float force = 10.0f;

    protected override void OnPlay()
    {
        base.OnPlay();

        // The effect plays everywhere; the explosion itself happens on the server only.
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            Explode();
        }
    }

    private void Explode()
    {
        ExplodeData data = new ExplodeData
        {
            position = transform.position,
            force = force,
            radius = radius,
            gameObject = gameObject,
        };

        // An object with many colliders in range is exploded once.
        HashSet<IExplode> exploded = new HashSet<IExplode>();
        Collider[] colliders = Physics.OverlapSphere(transform.position, radius);
        for (int i = 0; i < colliders.Length; i++)
        {
            IExplode[] explodes = colliders[i].GetComponentsInParent<IExplode>();
            for (int j = 0; j < explodes.Length; j++)
            {
                if (exploded.Add(explodes[j]))
                {
                    explodes[j].Explode(data);
                }
            }
        }
    }
}
