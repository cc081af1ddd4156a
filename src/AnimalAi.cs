/*
 * Drives an animal's NavMeshAgent behaviour, which the navigation subclasses build on. Awake
 * caches components, hooks the Animal's network-start and RPC-registration callbacks, resolves a
 * navigation area from a serialized GUID string, and keeps the agent off until NetworkStart turns
 * it on. Each frame, Update feeds a speed to the Animal: agent velocity on the server, and a
 * smoothed speed from position changes on clients. Update also plays a sound after a random
 * interval. Changing the navigation area GUID moves the manager callback to the new ID and, on the
 * server, broadcasts the GUID so clients resolve the same area.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AI;

[DisallowMultipleComponent, RequireComponent(typeof(NavMeshAgent))]
public class AnimalAi : MonoBehaviour
{
    /// <summary>
    /// Minimum seconds between two food.Eat calls in EatFood, so at most ten bites per second
    /// however often it is called.
    /// </summary>
    private const float EatSpeed = 0.1f;

    [SerializeField]
    private string navigationAreaGUID;
    [SerializeField]
    private float nextSoundMin = 2.0f;
    [SerializeField]
    private float nextSoundMax = 5.0f;
    [SerializeField]
    private float eatPower = 1.0f;

    protected NavMeshAgent agent;
    protected NavigationArea navigationArea;
    protected Animal animal;
    protected HawkNetworkObject networkObject;

    private System.Guid navigationAreaGUIDID;

    private float lastSoundTime;
    private float nextSoundTime;
    private float eatTime;

    private Vector3 clientPreviousPosition;
    private float clientSpeed;

    protected virtual void Awake()
    {
        this.agent = this.GetComponent<NavMeshAgent>();
        this.animal = this.GetComponent<Animal>();

        if (this.animal)
        {
            this.animal.networkStart.AddCallback(this.NetworkStart);
            this.animal.registerRPCs.AddCallback(this.RegisterRPCs);
        }

        // Only a GUID string that parses triggers an immediate lookup here; OnEnable still
        // registers the assigned callback with whatever ID is held.
        if (System.Guid.TryParse(this.navigationAreaGUID, out this.navigationAreaGUIDID))
        {
            GUIDComponent guidComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(this.navigationAreaGUIDID);

            if (guidComponent)
            {
                this.OnNavigationAreaAssigned(guidComponent);
            }
        }

        if (this.agent)
        {
            // The agent stays disabled until NetworkStart. Its avoidance priority is drawn from 0
            // to 99, because the int overload of Range excludes the upper bound.
            this.agent.enabled = false;
            this.agent.avoidancePriority = UnityEngine.Random.Range(0, 100);
        }

        // lastSoundTime starts at 0, so with the defaults the first sound plays once Time.time
        // reaches a value between 2 and 5 seconds.
        nextSoundTime = UnityEngine.Random.Range(nextSoundMin, nextSoundMax);
    }

    protected virtual void OnEnable()
    {
        if (GUIDComponentManager.Instance)
        {
            // Covers a navigation area whose GUIDComponent is assigned after Awake, when the
            // lookup there found nothing.
            GUIDComponentManager.Instance.AddAssignedCallback(this.navigationAreaGUIDID, this.OnNavigationAreaAssigned);
        }
    }

    protected virtual void OnDisable()
    {
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(this.navigationAreaGUIDID, this.OnNavigationAreaAssigned);
        }
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {
        this.RPC_CLIENT_SET_NAVIGATION_AREA_GUID = networkObject.RegisterRPC(this.ClientSetNavigationAreaGUID);
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        if (this.agent)
        {
            this.agent.enabled = true;

            // SetDestination is called only on an agent that is placed on a NavMesh. Targeting its
            // own position keeps it standing where it spawned.
            if (this.agent.isOnNavMesh)
            {
                this.agent.SetDestination(this.transform.position);
            }
        }
    }

    protected virtual void Update()
    {
        // Nothing runs until NetworkStart has stored the network object.
        if (this.networkObject == null || this.agent == null)
        {
            return;
        }
        else if (this.animal)
        {
            if (this.networkObject.IsServer())
            {
                // Units per second.
                this.animal.SetSpeed(this.agent.velocity.magnitude);
            }
            else
            {
                // Animations on clients do not have predicted positions.
                Vector3 newPosition = this.transform.position;
                // Only the magnitude is used, so the reversed subtraction does not matter. For
                // example, 0.1 units moved in a 0.02 s frame gives 5 units per second.
                Vector3 velocity = (this.clientPreviousPosition - newPosition) / Time.deltaTime;
                this.clientPreviousPosition = newPosition;
                // Lerping by deltaTime closes only a small share of the gap each frame. At 50 fps
                // it covers 2%, so a jump from 0 to 5 reads 0.1 after one frame, which damps
                // single-frame spikes.
                this.clientSpeed = Mathf.Lerp(this.clientSpeed, velocity.magnitude, Time.deltaTime);
                this.animal.SetSpeed(this.clientSpeed);
            }

            // PlayAnimalSound resets both lastSoundTime and nextSoundTime, so the next sound gets
            // a fresh random delay.
            if ((Time.time - this.lastSoundTime) >= this.nextSoundTime)
            {
                this.PlayAnimalSound();
            }
        }
    }

    /// <summary>
    /// Subclasses call this every frame, passing null when there is nothing to eat, which clears
    /// the eating flag. The flag is set on every call, but food.Eat fires at most once per EatSpeed
    /// seconds, at eatPower each time.
    /// </summary>
    protected void EatFood(Food food)
    {
        if (food)
        {
            this.animal.SetEating(true);

            if ((Time.time - this.eatTime) >= EatSpeed)
            {
                this.eatTime = Time.time;
                food.Eat(this.eatPower, this.animal);
            }
        }
        else
        {
            this.animal.SetEating(false);
        }
    }

    private void PlayAnimalSound()
    {
        this.lastSoundTime = Time.time;
        this.nextSoundTime = UnityEngine.Random.Range(this.nextSoundMin, this.nextSoundMax);

        if (this.animal)
        {
            this.animal.PlayAnimalSound();
        }
    }

    protected virtual void OnNavigationAreaAssigned(GUIDComponent guidComponent)
    {
        // navigationArea becomes null when the assigned object has no NavigationArea component.
        this.navigationArea = guidComponent.GetComponent<NavigationArea>();
    }

    public string GetNavigationAreaGUID()
    {
        return this.navigationAreaGUID;
    }

    public void SetNavigationAreaGUID(string navigationAreaGUID)
    {
        // The callback is removed for the old ID before switching, so later assignments of the
        // previous area no longer overwrite navigationArea.
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(this.navigationAreaGUIDID, this.OnNavigationAreaAssigned);
        }

        this.navigationAreaGUID = navigationAreaGUID;
        // Guid.Parse throws on a malformed string, and it runs after navigationAreaGUID has
        // already been overwritten.
        this.navigationAreaGUIDID = System.Guid.Parse(navigationAreaGUID);

        if (GUIDComponentManager.Instance)
        {
            GUIDComponentManager.Instance.AddAssignedCallback(this.navigationAreaGUIDID, this.OnNavigationAreaAssigned);
            GUIDComponent guidComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(this.navigationAreaGUIDID);

            if (guidComponent)
            {
                this.OnNavigationAreaAssigned(guidComponent);
            }
        }

        if (this.networkObject != null && this.networkObject.IsServer())
        {
            // The server broadcasts the new GUID to everyone, itself included. The handler below
            // ignores the server's own copy.
            this.networkObject.SendRPC(this.RPC_CLIENT_SET_NAVIGATION_AREA_GUID, true, RPCRecievers.All, navigationAreaGUID);
        }
    }

    /// <summary>
    /// Assigned in RegisterRPCs, which must run before a server-side SetNavigationAreaGUID sends
    /// it.
    /// </summary>
    private byte RPC_CLIENT_SET_NAVIGATION_AREA_GUID;

    private void ClientSetNavigationAreaGUID(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server applied the GUID before sending it. Calling SetNavigationAreaGUID here again
        // would send the RPC again, over and over.
        if (this.networkObject.IsServer())
        {
            return;
        }

        this.SetNavigationAreaGUID(reader.ReadString());
    }
}
