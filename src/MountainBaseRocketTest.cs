/*
 * Runs a rocket test on the server, one test at a time. The coroutine first plays the test
 * particle on clients. After 0.2 s it disables scenery and plays the papers particle, but only
 * before the first test has finished, and it lights the aftermath flames. For the test particle's
 * longest duration, it then pushes every rigidbody overlapping the trigger along the trigger's
 * forward axis on each physics step. At the end it asks clients to play the dialog indexed by how
 * many tests had finished before this one.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MountainBaseRocketTest : HawkNetworkBehaviour
{
    [SerializeField]
    private float force = 10;

    [SerializeField]
    private BaseParticle testParticle;

    [SerializeField]
    private BaseParticle papersParticle;

    [SerializeField]
    private BurningFlame[] afterMathFlames;

    [SerializeField]
    private ColliderTriggerEvent colliderTriggerEvent;

    [SerializeField]
    private PlayerNPCDialog playerNPC;

    [SerializeField]
    private NPCDialogScriptableObject[] dialogData;

    [SerializeField]
    private GameObject[] disableObjects;

    /// <summary>
    /// Colliders currently inside the push trigger, kept up to date by the enter and exit
    /// listeners.
    /// </summary>
    private List<Collider> overlapping = new List<Collider>();
    /// <summary>
    /// Set once the first test finishes. It gates the one-time scenery and papers effects.
    /// </summary>
    private bool bTested = false;
    /// <summary>
    /// Used as the dialog index. The first test plays entry 0 and the second plays entry 1. Past
    /// the end of the array, ClientPlayDialog's range check plays nothing.
    /// </summary>
    private int testedTimes = 0;
    private Coroutine testCoroutine;

    private byte RPC_CLIENT_PLAY_TEST_PARTICLE;
    private byte RPC_CLIENT_PLAY_PAPERS_PARTICLE;
    private byte RPC_CLIENT_PLAY_AFTERMATH_PARTICLE;
    private byte RPC_CLIENT_DISABLE_OBJECTS;
    private byte RPC_CLIENT_PLAY_DIALOG;

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

        colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        colliderTriggerEvent.onTriggerExit.AddListener(OnColliderTriggerExit);
    }

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_TEST_PARTICLE = networkObject.RegisterRPC(ClientPlayTestParticle);
        RPC_CLIENT_PLAY_PAPERS_PARTICLE = networkObject.RegisterRPC(ClientPlayPapersParticle);
        RPC_CLIENT_DISABLE_OBJECTS = networkObject.RegisterRPC(ClientDisableObjects);
        RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog);
    }

	public void TestRocket()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		if(testCoroutine == null)
		{
			// Calls made while a test is still running are ignored.
			testCoroutine = StartCoroutine(RocketTestEnumerator());
		}
	}

	private IEnumerator RocketTestEnumerator()
	{
		float duration = testParticle.GetLongestDuration();
		networkObject.SendRPC(RPC_CLIENT_PLAY_TEST_PARTICLE);

		float time = Time.fixedTime;
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        yield return new WaitForSeconds(0.2f);
        if (!bTested)
        {
            // ClientsIncludingSelf means the server hides the objects too.
            networkObject.SendRPC(RPC_CLIENT_DISABLE_OBJECTS, true, RPCRecievers.ClientsIncludingSelf);
            networkObject.SendRPC(RPC_CLIENT_PLAY_PAPERS_PARTICLE);
        }
        for (int i = 0; i < afterMathFlames.Length; i++)
        {
            afterMathFlames[i].StartFire();
        }


        // Example: with a 3 s particle and force 10, each overlapping rigidbody gets a 10-unit
        // impulse on every physics step for about 3 s.
        while ((Time.fixedTime - time) <= duration)
		{
			yield return fixedUpdate;
			foreach (Collider collider in overlapping)
			{
				if (collider && collider.attachedRigidbody)
				{
					collider.attachedRigidbody.AddForce(colliderTriggerEvent.transform.forward.normalized * force, ForceMode.Impulse);
				}
			}
		}

        // The count is sent before it is incremented, so the dialog matches the number of tests
        // finished before this one.
        networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, default(RPCRecievers), testedTimes);

        bTested = true;
        testedTimes++;
        testCoroutine = null;
    }


	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		overlapping.Add(collider);
	}

	private void OnColliderTriggerExit(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		overlapping.Remove(collider);
	}

	private void ClientPlayPapersParticle(HawkNetReader reader, HawkRPCInfo info)
	{
		if(papersParticle)
		{
			papersParticle.Play();
		}
	}

    private void ClientPlayTestParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        if (testParticle)
        {
            testParticle.Play();
        }
    }

    private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        int index = reader.ReadInt32();
        if (playerNPC && index >= 0 && index < dialogData.Length)
        {
            playerNPC.PlayDialog(dialogData[index], NPCDialogType.Interrupt);
        }
    }

    private void ClientDisableObjects(HawkNetReader reader, HawkRPCInfo info)
	{
		for (int i = 0; i < disableObjects.Length; i++)
		{
			disableObjects[i].SetActive(false);
		}
	}

	public bool HasTested()
	{
		// Also true while a test is still running, so callers treat a running test as already
		// done.
		return bTested || testCoroutine != null;
	}
}
