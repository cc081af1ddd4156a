/*
 * Pushes rigidbodies inside the trigger upward while the particle plays, on the server only.
 * Trigger events collect bodies on every machine, but the force coroutine starts only on the
 * server and stops with the particle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WaterFountainParticle : BaseParticle
{
    [SerializeField]
    float upwardForce = 100f;

    Coroutine physicsCoroutine;

    /// <summary>
    /// A body with several colliders is added once per collider entry, and each exit removes one
    /// entry.
    /// </summary>
    List<Rigidbody> rigidbodies = new List<Rigidbody>();

    protected override void OnPlay()
    {
        base.OnPlay();

        if(HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            if(physicsCoroutine == null)
            {
                physicsCoroutine = StartCoroutine(PhysicsUpdate());
            }
        }
    }

    protected override void OnStop()
    {
        base.OnStop();

        if (physicsCoroutine != null)
        {
            StopCoroutine(physicsCoroutine);
            physicsCoroutine = null;
        }
    }

    IEnumerator PhysicsUpdate()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return waitForFixedUpdate;

            // Iterates backwards so RemoveAt of destroyed bodies does not skip the next entry;
            // each live entry gets the force every physics step.
            for(int i = rigidbodies.Count -1; i >= 0; --i)
            {
                if(rigidbodies[i])
                {
                    rigidbodies[i].AddForce(transform.up * upwardForce, ForceMode.Force);
                }
                else
                {
                    rigidbodies.RemoveAt(i);
                }
            }
        }
    }

    void OnTriggerEnter(Collider other)
    {
        Rigidbody rigidbody = other.attachedRigidbody;
        if(rigidbody)
        {
            rigidbodies.Add(rigidbody);
        }
    }

    void OnTriggerExit(Collider other)
    {
        Rigidbody rigidbody = other.attachedRigidbody;
        if (rigidbody)
        {
            rigidbodies.Remove(rigidbody);
        }
    }
}
