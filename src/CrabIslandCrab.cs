/*
 * Moves an anchor transform down to height zero once a button system completes, then plays a
 * celebration and hands out clothing rewards. On the server, NetworkStart subscribes to the button
 * system's completion event, and the handler sends the raise RPC. Each receiving client runs
 * ClientRaise, which starts the Raise coroutine at most once per instance. Raise reveals hidden
 * renderers, slides the anchor over five seconds, starts the dance animation and a positioned
 * sound instance, and fires particles in turn. Weather reset and clothing rewards run only where
 * the network object is the server, and OnDestroy stops and releases the sound instance.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class CrabIslandCrab : HawkNetworkBehaviour
{
	/// <summary>
	/// Id returned by RegisterRPC for ClientRaise; it is only valid after RegisterRPCs has run.
	/// </summary>
	private byte RPC_CLIENT_RAISE;

	[SerializeField]
	private Transform anchorTransform;

	[SerializeField]
	private BundleButtonSystem buttonSystem;

	[SerializeField]
	private Renderer[] showRenderersOnUnlock;

	[SerializeField]
	[EventRef]
	private string risingSoundOneShot;

	[SerializeField]
	[EventRef]
	private string sound;

	[SerializeField]
	private BaseParticle[] fireworksParticles;

	[SerializeField]
	private Animator animator;

	[SerializeField]
	private RewardClothesData rewardClothes;

	[SerializeField]
	private BaseParticle risingParticle;

	/// <summary>
	/// Set the first time ClientRaise runs, so the coroutine starts at most once on this instance
	/// even if the RPC arrives again.
	/// </summary>
	private bool bRaised;

	private FMOD.Studio.EventInstance soundInstance;

	protected override void Awake()
	{
		base.Awake();
		if (animator)
		{
			// Kept off until Raise finishes moving the anchor, when it is enabled with the dance
			// flag set.
			animator.enabled = false;
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_RAISE = networkObject.RegisterRPC(ClientRaise);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Hides the unlock renderers at start; Raise enables them again.
		for (int i = 0; i < showRenderersOnUnlock.Length; i++)
		{
			if (showRenderersOnUnlock[i])
			{
				showRenderersOnUnlock[i].enabled = false;
			}
		}
		// Only the server listens for completion, so the raise RPC is sent from one place.
		if (networkObject.IsServer() && buttonSystem)
		{
			buttonSystem.onSystemComplete += OnSystemComplete;
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (soundInstance.isValid())
		{
			soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			soundInstance.release();
		}
	}

	private void OnSystemComplete(BundleButtonSystem buttonSystem)
	{
		networkObject.SendRPC(RPC_CLIENT_RAISE, true, RPCRecievers.AllBuffered);
	}

	private void ClientRaise(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!bRaised)
		{
			bRaised = true;
			StartCoroutine(Raise());
		}
	}

	private IEnumerator Raise()
	{
		if (!anchorTransform)
		{
			yield break;
		}
		if (networkObject != null && networkObject.IsServer())
		{
			WeatherSystem weatherSystem = UnitySingleton<WeatherSystem>.Instance;
			if (weatherSystem)
			{
				weatherSystem.ResetWeather(true);
			}
		}
		if (risingParticle)
		{
			risingParticle.Play();
		}
		if (!string.IsNullOrEmpty(risingSoundOneShot))
		{
			RuntimeManager.PlayOneShot(risingSoundOneShot, base.transform.position);
		}
		for (int i = 0; i < showRenderersOnUnlock.Length; i++)
		{
			if (showRenderersOnUnlock[i])
			{
				showRenderersOnUnlock[i].enabled = true;
			}
		}
		Vector3 startPosition = anchorTransform.position;
		Vector3 endPosition = startPosition;
		// Only the height changes: x and z keep their start values and y is driven to 0.
		endPosition.y = 0f;
		float startTime = Time.time;
		float alpha = 0f;
		while (alpha <= 1f)
		{
			yield return null;
			// Five-second slide: 2.5 s in, alpha is 0.5 and the anchor is halfway down. Lerp
			// clamps alpha above 1, so the last step lands exactly on endPosition and the loop
			// then exits.
			alpha = (Time.time - startTime) / 5f;
			anchorTransform.position = Vector3.Lerp(startPosition, endPosition, alpha);
		}
		if (animator)
		{
			animator.enabled = true;
			animator.SetBool("bDance", value: true);
		}
		if (!string.IsNullOrEmpty(sound))
		{
			soundInstance = RuntimeManager.CreateInstance(sound);
			soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(base.transform.position));
			soundInstance.start();
		}
		if (fireworksParticles != null)
		{
			for (int i = 0; i < fireworksParticles.Length; i++)
			{
				fireworksParticles[i].Play();
				yield return new WaitForSeconds(0.5f);
			}
		}
		yield return new WaitForSeconds(1f);
		// Rewards run only on the server, after every firework has been started plus one more
		// second.
		if (networkObject.IsServer() && rewardClothes != null)
		{
			List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
			rewardClothes.Reward(playerControllers);
		}
		float fireworkTime = Time.time;
		float fireworkMaxTime = 33f;
		// For 33 seconds, restarts any firework that has stopped, waiting 0.5 s after each one is
		// checked. Because of these waits a pass can run past the limit.
		while (Time.time - fireworkTime <= fireworkMaxTime)
		{
			yield return null;
			if (fireworksParticles == null)
			{
				continue;
			}
			for (int i = 0; i < fireworksParticles.Length; i++)
			{
				if (!fireworksParticles[i].IsPlaying())
				{
					fireworksParticles[i].Play();
				}
				yield return new WaitForSeconds(0.5f);
			}
		}
	}
}
