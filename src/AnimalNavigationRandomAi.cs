/*
 * Makes an animal wander between random points. On the server, once a random interval passes (8 to
 * 20 seconds by default), it picks a walk range, asks the RandomNavigationArea for a NavMesh point
 * for this animal and sets that point as the agent's destination. Clients switch their agent off
 * after NetworkStart, and their animation speed comes only from position changes in the base
 * Update.
 */
using HawkNetworking;
using UnityEngine;

public class AnimalNavigationRandomAi : AnimalAi
{
    [SerializeField]
    private float nextNodeIntervalMin = 8.0f;
    [SerializeField]
    private float nextNodeIntervalMax = 20.0f;
    [SerializeField]
    private float walkRangeMin = 10.0f;
    [SerializeField]
    private float walkRangeMax = 20.0f;

    private float lastNodePickTime;
    private float nextNodeInterval;

    protected override void Awake()
    {
        base.Awake();

        // lastNodePickTime starts at 0, so the first pick happens once Time.time reaches this
        // interval.
        this.nextNodeInterval = Random.Range(this.nextNodeIntervalMin, this.nextNodeIntervalMax);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Disable NavMeshAgent on clients because Server is actually the one moving the agent.
        if (!networkObject.IsServer() && this.agent)
        {
            this.agent.enabled = false;
        }
    }

    protected override void Update()
    {
        base.Update();

        if (this.networkObject == null)
        {
            return;
        }

        if (this.networkObject.IsServer())
        {
            if ((Time.time - this.lastNodePickTime) >= this.nextNodeInterval)
            {
                this.lastNodePickTime = Time.time;

                // The timer has already been reset at this point, so without a
                // RandomNavigationArea the next try waits a full new interval.
                RandomNavigationArea navigationArea = this.navigationArea as RandomNavigationArea;

                if (navigationArea)
                {
                    float walkRange = UnityEngine.Random.Range(this.walkRangeMin, this.walkRangeMax);
                    Vector3 randomPosition = navigationArea.RandomNavmeshLocation(this.animal, walkRange);

                    // The destination is set only when the agent is placed on a NavMesh.
                    if (this.agent && this.agent.isOnNavMesh)
                    {
                        this.agent.destination = randomPosition;
                    }
                }
            }
        }
    }
}
