/*
 * Moves a networked NPC along a chain of navigation nodes, with all movement run on the server in
 * FixedUpdate. Each physics step pushes the rigidbody a fixed distance toward currentNode and
 * turns it toward that node. Once it is within NodeDistance, the NPC is marked as reached and
 * OnReachedNode runs, which either starts a waiting coroutine or calls MoveToNextNode straight
 * away. MoveToNextNode picks the next or previous node, turns around at the end of the chain when
 * reversing is on, and disables the component when there is nowhere left to go. cacheAnimation
 * holds the animation, whose walking flag is updated and sent to the controller every step until a
 * node is reached.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkTransformSync))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(PlayerNPCController))]
public class PlayerNPCNavigation : MonoBehaviour
{
    /// <summary>
    /// Turn rate factor. Each physics step the Slerp covers fixedDeltaTime times this much of the
    /// remaining angle, e.g. 0.02 * 5 = 0.1.
    /// </summary>
    private const float RoatationSlerp = 5.0f;
    /// <summary>
    /// Arrival radius in world units: when the distance to the node is at or below this, the node
    /// counts as reached.
    /// </summary>
    private const float NodeDistance = 0.1f;

    /// <summary>
    /// When true, the NPC turns back at either end of the node chain instead of stopping there.
    /// </summary>
    [SerializeField] private bool bReverseNavigationWhenFinished = true;
    /// <summary>
    /// If set, Awake snaps the NPC onto this node and makes it the target, so the first server
    /// physics step reaches it at once.
    /// </summary>
    [SerializeField] private NPCNavigationNodeBase startNode;
    [SerializeField] private float movementSpeed = 1.0f;

    private PlayerNPCController npcController;
    private PlayerNPCDialog npcDialog;
    private HawkNetworkObject networkObject;
    private Rigidbody rigidbody;

    /// <summary>
    /// The node being walked to. After arrival it stays the node just reached until MoveToNextNode
    /// replaces it.
    /// </summary>
    private NPCNavigationNodeBase currentNode;
    /// <summary>
    /// Wait component of the last reached node, if it has one. FixedUpdate uses it to turn toward
    /// the node's rotation while waiting, and MoveToNextNode clears it.
    /// </summary>
    private NPCNavigationWait waitNode;

    /// <summary>
    /// True from arrival until MoveToNextNode starts the next leg. While true, FixedUpdate does not
    /// move the NPC.
    /// </summary>
    private bool bReached = false;
    /// <summary>
    /// Kept here so the walking flag can be changed each step without losing the rest of the state
    /// set through SetAnimation.
    /// </summary>
    private NPCAnimation cacheAnimation;

    /// <summary>
    /// Direction through the chain: true follows GetNextNode, false follows GetPreviousNode.
    /// </summary>
    private bool bUseNextNode = true;

    private void Awake()
    {
        npcController = GetComponent<PlayerNPCController>();

        if (npcController)
        {
            // networkObject is only known once this callback runs. Until then FixedUpdate returns
            // at its first check.
            npcController.networkStart.AddCallback(NetworkStart);
        }

        npcDialog = GetComponent<PlayerNPCDialog>();

        if (startNode)
        {
            transform.position = startNode.transform.position;
            currentNode = startNode;
        }

        rigidbody = GetComponent<Rigidbody>();
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void FixedUpdate()
    {
        // Clients never run the movement below.
        if (networkObject == null || !networkObject.IsServer())
            return;

        // An active dialog pauses walking, but the animation is still pushed below.
        bool bDialogPlaying = npcDialog && npcDialog.IsPlayingDialog();

        if (!bReached)
        {
            // Cleared every step and set again only when the NPC really moves, so standing during
            // dialog, or with no node, shows as not walking.
            cacheAnimation.bWalking = false;

            if (currentNode && !bDialogPlaying)
            {
                Vector3 position = rigidbody.position;
                Vector3 toNode = currentNode.transform.position - position;

                // Example: at speed 1 and a 0.02 s step, each step covers 0.02 units, well inside
                // the 0.1 radius, so the NPC stops within it.
                if (toNode.magnitude <= NodeDistance)
                {
                    bReached = true;
                    OnReachedNode(currentNode);
                }
                else
                {
                    cacheAnimation.bWalking = true;

                    // The step length is speed times fixedDeltaTime whatever the distance, so the
                    // NPC moves at a constant speed.
                    position += toNode.normalized * Time.fixedDeltaTime * movementSpeed;
                    rigidbody.MovePosition(position);

                    // toNode is longer than NodeDistance here, so it is never zero. Any height
                    // difference between nodes also pitches the NPC.
                    Quaternion destinationRotation = Quaternion.LookRotation(toNode, Vector3.up);
                    Quaternion currentRotation = rigidbody.rotation;

                    currentRotation = Quaternion.Slerp(currentRotation, destinationRotation, Time.fixedDeltaTime * RoatationSlerp);
                    rigidbody.MoveRotation(currentRotation);
                }
            }

            // Sent with force every step until arrival, so the controller follows the walking
            // flag.
            npcController.SetAnimation(cacheAnimation, true);
        }
        else if (waitNode && waitNode.IsTargetRotation())
        {
            // While stopped at a wait node that asks for a target rotation, the NPC turns toward
            // that node's own rotation.
            Quaternion currentRotation = rigidbody.rotation;
            currentRotation = Quaternion.Slerp(currentRotation, waitNode.transform.rotation, Time.fixedDeltaTime * RoatationSlerp);
            rigidbody.MoveRotation(currentRotation);
        }
    }

    /// <summary>
    /// Lets the node react to the arrival first, then chooses between waiting and going on.
    /// </summary>
    private void OnReachedNode(NPCNavigationNodeBase node)
    {
        if (!node)
            return;

        node.OnReachedNode(this);

        waitNode = node.GetComponent<NPCNavigationWait>();

        if (waitNode)
        {
            NPCNavigationWaitData waitData = waitNode.GetRndWaitData();

            // Waits if there is wait data to play or the node does not yet allow proceeding, and
            // continues at once otherwise. bReached stays true meanwhile, so FixedUpdate only
            // rotates.
            if (waitData != null || !waitNode.CanProceed())
                StartCoroutine(WaitThenMoveToNextNode(waitData, waitNode));
            else
                MoveToNextNode();
        }
        else
        {
            MoveToNextNode();
        }
    }
    /// <summary>
    /// Waits one frame, then plays the wait animation for arriveWaitTime seconds if there is wait
    /// data. It then blocks until the wait node allows proceeding and finally calls MoveToNextNode.
    /// </summary>
    private System.Collections.IEnumerator WaitThenMoveToNextNode(NPCNavigationWaitData waitData, NPCNavigationWait wait)
    {
        yield return null;

        if (waitData != null)
        {
            if (npcController)
            {
                npcController.SetAnimation(waitData.npcAnimation, true);
            }

            yield return new WaitForSeconds(waitData.arriveWaitTime);
        }

        if (wait && !wait.CanProceed())
        {
            yield return new WaitUntil(() =>
            {
                // A destroyed wait node counts as allowing progress, so the NPC does not stay
                // stuck.
                return !wait || wait.CanProceed();
            });
        }

        MoveToNextNode();
    }

    public NPCAnimation GetAnimation()
    {
        return cacheAnimation;
    }

    /// <summary>
    /// With bForceSet the controller is updated at once. Otherwise the value is only stored and is
    /// next sent by FixedUpdate before the node is reached.
    /// </summary>
    public void SetAnimation(NPCAnimation animation, bool bForceSet = false)
    {
        cacheAnimation = animation;

        if (bForceSet)
        {
            npcController.SetAnimation(cacheAnimation, true);
        }
    }

    public void MoveToNextNode()
    {
        // If there is no node, or the node refuses, the component is disabled, which stops
        // FixedUpdate.
        if(!currentNode || !currentNode.IsAllowedNextNode(this))
        {
            this.enabled = false;
            return;
        }

        cacheAnimation.bWalking = true;
        bReached = false;

        NPCNavigationNodeBase nextNode = null;

        // Example: chain A-B-C, at C going forward. GetNextNode returns null, so with reversing on
        // the target becomes B and the direction flips. With reversing off, nextNode stays null
        // and the component disables.
        if (bUseNextNode)
        {
            nextNode = currentNode.GetNextNode();

            if(nextNode == null && bReverseNavigationWhenFinished)
            {
                nextNode = currentNode.GetPreviousNode();
                bUseNextNode = !bUseNextNode;
            }
        }
        else
        {
            nextNode = currentNode.GetPreviousNode();

            if (nextNode == null && bReverseNavigationWhenFinished)
            {
                nextNode = currentNode.GetNextNode();
                bUseNextNode = !bUseNextNode;
            }
        }

        currentNode = nextNode;

        // Uses Unity's object-to-bool conversion: the component is disabled when no next node was
        // found.
        this.enabled = currentNode;

        // Cleared so the wait-node rotation in FixedUpdate does not carry over into the next leg.
        waitNode = null;
    }

    public void SetMovementSpeed(float movementSpeed)
    {
        this.movementSpeed = movementSpeed;
    }
}
