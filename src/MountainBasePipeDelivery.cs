/*
 * Carries objects put into a tube entrance along to a delivery point. When a new object enters the
 * entrance trigger, it is snapped to the entrance, made kinematic and upright, and released from
 * any grabbers. After a one-second delay it joins the ready list. A single coroutine then moves
 * every ready object toward the delivery trigger at 15 units per second on each physics step. At
 * the delivery trigger the object is deactivated, its network object is destroyed, it is removed
 * from all three collections, and it is passed to onDelivery. The put-in and suction RPCs are sent
 * only from the server.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class MountainBasePipeDelivery : HawkNetworkBehaviour
{
	private const float TubeSpeed = 15;
	[SerializeField][EventRef] private string tubeSuctionSound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_TubeSuction";
	[SerializeField][EventRef] private string putInSound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_PutFormulaInTube";

	[SerializeField] private ColliderTriggerEvent deliveryTrigger;
	[SerializeField] private ColliderTriggerEvent enterPointTrigger;

	private byte RPC_CLIENT_ON_TUBE_SUCTION;
	private byte RPC_CLIENT_ON_PUT_IN_TUBE;

	private List<DynamicObject> dynamicObjectsInTube = new List<DynamicObject>();
	private List<DynamicObject> dynamicObjectsReadyInTube = new List<DynamicObject>();
	/// <summary>
	/// Counts entrance-trigger entries per object. A repeat entry only raises the count and does
	/// not start the sequence again.
	/// </summary>
	private Dictionary<DynamicObject, int> dynamicObjectsInTubeDic = new Dictionary<DynamicObject, int>();
	/// <summary>
	/// A single cached yield instruction, reused on every physics step.
	/// </summary>
	WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

	private Coroutine tubeSystemCoroutine;

	/// <summary>
	/// Listeners receive the object after it has already been deactivated and its network object
	/// destroyed.
	/// </summary>
	public System.Action<DynamicObject> onDelivery;

	protected override void Start()
	{
		base.Start();

		deliveryTrigger.onTriggerEnter.AddListener(OnDeliveryTriggerEnter);
		enterPointTrigger.onTriggerEnter.AddListener(OnEnterPointTriggerEnter);
		enterPointTrigger.onTriggerExit.AddListener(OnEnterPointTriggerExit);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_ON_TUBE_SUCTION = networkObject.RegisterRPC(ClientOnTubeSuction);
		RPC_CLIENT_ON_PUT_IN_TUBE = networkObject.RegisterRPC(ClientOnPutInTube);
	}

	private void OnDeliveryTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
		// Skipping inactive objects means an object that was already delivered and deactivated is
		// not handled a second time.
		if(dynamicObject && dynamicObject.gameObject.activeInHierarchy)
		{
            dynamicObject.gameObject.SetActive(false);
            dynamicObject.networkObject.Destroy();

            dynamicObjectsInTube.Remove(dynamicObject);
            dynamicObjectsReadyInTube.Remove(dynamicObject);
            dynamicObjectsInTubeDic.Remove(dynamicObject);

			onDelivery?.Invoke(dynamicObject);
        }
	}

    /// <summary>
    /// Time the last new object was accepted. This value is shared by all objects.
    /// </summary>
    private float delayTime = 0;
    private const float PushDelayTime = 1f;
    private void OnEnterPointTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
		if (dynamicObject && dynamicObject.gameObject.activeInHierarchy)
		{
            if (dynamicObjectsInTubeDic.ContainsKey(dynamicObject))
			{
				dynamicObjectsInTubeDic[dynamicObject]++;
			}
			else
			{
                // A new object that arrives within one second of the previous one is dropped, not
                // queued. For example, after an accept at 5.0 s, an entry at 5.4 s is ignored and
                // an entry at 6.1 s is accepted.
                if (Time.time - delayTime < PushDelayTime)
                    return;
                delayTime = Time.time;

                dynamicObjectsInTubeDic.Add(dynamicObject, 1);
				dynamicObjectsInTube.Add(dynamicObject);

				dynamicObject.transform.position = triggerEvent.transform.position;
				Rigidbody rb = dynamicObject.GetRigidbody();
				if (rb)
				{
					rb.isKinematic = true;

					rb.rotation = Quaternion.identity;
				}

				if (dynamicObject.IsGrabable())
				{
					dynamicObject.SetIsGrabable(false);

					List<RagdollHandJoint> grabbers = dynamicObject.GetGrabbers();
					for (int i = grabbers.Count - 1; i >= 0; i--)
					{
						grabbers[i].ForceUngrab();
					}
				}

				// Each accepted object gets its own delay coroutine, so several can be waiting at
				// once.
				StartCoroutine(TubeSystem_Delay(dynamicObject));
			}

		}
	}

	private void OnEnterPointTriggerExit(ColliderTriggerEvent triggerEvent, Collider collider)
	{
	}

	private IEnumerator TubeSystem_Delay(DynamicObject dynamicObject)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_PUT_IN_TUBE);
        }
        yield return new WaitForSeconds(PushDelayTime);
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_TUBE_SUCTION);
        }
        dynamicObjectsReadyInTube.Add(dynamicObject);

        // Only one mover coroutine runs at a time. Later objects join its list.
        if (tubeSystemCoroutine == null)
        {
            tubeSystemCoroutine = StartCoroutine(TubeSystem());
        }
    }

    private IEnumerator TubeSystem()
	{
		// Ends once deliveries have emptied the ready list. A later object then starts a fresh
		// coroutine.
		while(dynamicObjectsReadyInTube.Count > 0)
		{
			yield return fixedUpdate;

			for (int i = 0; i < dynamicObjectsReadyInTube.Count; i++)
            {
                DynamicObject dynamicObject = dynamicObjectsReadyInTube[i];
                if (dynamicObject)
                {
                    Rigidbody rb = dynamicObject.GetRigidbody();
                    if (rb)
                    {
                        rb.isKinematic = true;
                        // The object moves in a straight line toward the delivery trigger. For
                        // example, with a 0.02 s physics step, each step moves it 0.3 units.
                        rb.position += (deliveryTrigger.transform.position - rb.position).normalized * Time.fixedDeltaTime * TubeSpeed;
                        rb.freezeRotation = true;
                    }
                }
            }
        }

        tubeSystemCoroutine = null;
	}

	private void ClientOnPutInTube(HawkNetReader reader, HawkRPCInfo info)
	{
		if (enterPointTrigger && !string.IsNullOrEmpty(putInSound))
		{
			RuntimeManager.PlayOneShot(putInSound, enterPointTrigger.transform.position);
		}
    }

    private void ClientOnTubeSuction(HawkNetReader reader, HawkRPCInfo info)
	{
		if(enterPointTrigger && !string.IsNullOrEmpty(tubeSuctionSound))
		{
			RuntimeManager.PlayOneShot(tubeSuctionSound, enterPointTrigger.transform.position);
		}
    }
}
