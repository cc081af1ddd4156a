using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// This node player animation dependent on parent transform
/// </summary>
public class NPCNavigationNode_PickupObject : NPCNavigationNode
{
    [SerializeField] private List<NPCNavigationObject_PickupPlaced> objectsPickupPlaced = new List<NPCNavigationObject_PickupPlaced>();
    [SerializeField] private Transform parentTransform;
    [SerializeField] private float timeInSeconds = 3.0f;

    private Queue<NPCNavigationNode_PickupObjectReset> resetPositionsQueue = new Queue<NPCNavigationNode_PickupObjectReset>();
    private List<NPCNavigationObject_PickupPlaced> spawnedPickupPlaced;
    private Coroutine coroutine;

    /// <summary>
    /// Initilizes positions and spawns the objects to be pickedup
    /// </summary>
    private void Start()
    {
        if (objectsPickupPlaced.Count > 0)
        {
            // A separate copy so every initial object can still be destroyed after
            // objectsPickupPlaced has been drained by pickups.
            spawnedPickupPlaced = new List<NPCNavigationObject_PickupPlaced>(objectsPickupPlaced);
        }

        for (int i = 0; i < objectsPickupPlaced.Count; i++)
        {
            // Set reset positions
            NPCNavigationNode_PickupObjectReset positionInformation = new NPCNavigationNode_PickupObjectReset();
            positionInformation.position = objectsPickupPlaced[i].transform.position;
            positionInformation.rotation = objectsPickupPlaced[i].transform.rotation;
            // Unparented so the objects stay put in world space. One reset slot is queued for each
            // initial object.
            spawnedPickupPlaced[i].transform.parent = null;

            resetPositionsQueue.Enqueue(positionInformation);
        }
    }

    /// <summary>
    /// Destroys the objects on it to return back to the pool
    /// </summary>
    private void OnDestroy()
    {
        if (spawnedPickupPlaced != null)
        {
            for (int i = 0; i < spawnedPickupPlaced.Count; i++)
            {
                // Only the server destroys the network objects.
                if (spawnedPickupPlaced[i].networkObject.IsServer())
                {
                    spawnedPickupPlaced[i].networkObject.Destroy();
                }
            }
        }
    }

    /// <summary>
    /// Makes the dependent NPC picksup the item
    /// </summary>
    /// <param name="navigation"></param>
    public override void OnReachedNode(PlayerNPCNavigation navigation)
    {
        base.OnReachedNode(navigation);

        if (coroutine != null)
        {
            // Reaching the node again cancels any unfinished pickup before starting a new one.
            StopCoroutine(coroutine);
        }
        coroutine = StartCoroutine(UpdateCoroutine(navigation));
    }

    /// <summary>
    /// Is it allowed to go onto the next node
    /// </summary>
    /// <param name="navigation"></param>
    /// <returns></returns>
    public override bool IsAllowedNextNode(PlayerNPCNavigation navigation)
    {
        // Navigation waits here while a pickup is in progress.
        return coroutine == null;
    }

    /// <summary>
    /// Handles the logic for picking up the object
    /// </summary>
    /// <param name="navigation"></param>
    /// <returns></returns>
    private IEnumerator UpdateCoroutine(PlayerNPCNavigation navigation)
    {
        // Without a parent transform the coroutine ends immediately.
        if (!parentTransform) { yield break; }

        // Wait till theres an object to pick up
        bool bBeenWaiting = objectsPickupPlaced.Count == 0;
        while (objectsPickupPlaced.Count == 0)
        {
            yield return null;
        }

        // Set animation state
        NPCAnimation animation = navigation.GetAnimation();
        animation.bDrive = true;
        // bBeenWaiting tells SetAnimation whether the NPC idled waiting for an object.
        navigation.SetAnimation(animation, bBeenWaiting);

        // Get object to be picked up
        float currentTime = Time.time;
        float value = 0.0f;
        NPCNavigationObject_PickupPlaced pickupObject = objectsPickupPlaced[0];
        objectsPickupPlaced.RemoveAt(0);

        // Get start rotation and positions
        Vector3 startPos = pickupObject.transform.position;
        Quaternion startRot = pickupObject.transform.rotation;

        // Pickup object
        pickupObject.OnPickedup();
        Rigidbody rigidbody = pickupObject.gameObject.GetOrAddComponent<Rigidbody>();
        // Kinematic, so MovePosition and MoveRotation drive the object without physics forces.
        rigidbody.isKinematic = true;
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;

        // Lerp between start and end
        while (value <= 1.0f)
        {
            yield return null;
            // Fraction of the pickup time elapsed. For example, 1.5 s of 3 gives 0.5. The loop
            // exits once this passes 1.
            value = (Time.time - currentTime) / timeInSeconds;
            rigidbody.MovePosition(Vector3.Lerp(startPos, parentTransform.position, value));
            rigidbody.MoveRotation(Quaternion.Slerp(startRot, parentTransform.rotation, value));
        }

        yield return null;

        // Position object
        pickupObject.transform.localPosition = Vector3.zero;
        pickupObject.transform.localRotation = Quaternion.identity;

        // Cleared before MoveToNextNode, so IsAllowedNextNode already returns true when the move
        // happens.
        coroutine = null;

        // Move onto the next node
        if (navigation)
        {
            // Keep item loaded onto NPC
            PlayerNPCNavigation_ObjectHolder objectHolder = navigation.GetComponentInChildren<PlayerNPCNavigation_ObjectHolder>();
            if (objectHolder)
            {
                objectHolder.HoldItem(pickupObject);
            }
            
            navigation.MoveToNextNode();
        }
    }

    /// <summary>
    /// Adds an object to be picked up via a RPC
    /// </summary>
    /// <param name="pickupObject"></param>
    public void AddObjectTransform(NPCNavigationObject_PickupPlaced pickupObject, bool bResetPlacementPosition = false)
    {
        objectsPickupPlaced.Add(pickupObject);

        // Reset the position and rotation of the object as if this is the first time it ever placed this level
        // This fixes bugs where objects are thrown back onto the conveyor belt it gets destroyed
        if (bResetPlacementPosition)
        {
            // Reset slots are used round-robin: dequeued, then re-enqueued at the back. For
            // example, 3 slots cycle A, B, C, A.
            NPCNavigationNode_PickupObjectReset resetPosRot = resetPositionsQueue.Dequeue();
            pickupObject.transform.SetPositionAndRotation(resetPosRot.position, resetPosRot.rotation);
            resetPositionsQueue.Enqueue(resetPosRot);
        }
    }

    /// <summary>
    /// Returns true if this pickup node has enough room for more items
    /// </summary>
    /// <returns></returns>
    public bool HasEnoughRoom()
    {
        // There is room while fewer objects are waiting than there are initial reset slots. An
        // empty list always reports room, even when there are no slots.
        return objectsPickupPlaced.Count < resetPositionsQueue.Count || objectsPickupPlaced.Count == 0;
    }
}
