/*
 * Sets the "JobSecret" parameter on this object's ambience sound, and the server sends each change
 * to clients. It hooks into the sibling HawkNetworkBehaviour's callbacks to register its RPC and
 * keep the network object. It applies the stored value again when the first local player enters,
 * so a value set earlier still reaches the sound event.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent()]
[RequireComponent(typeof(WobblySoundEmitter))]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class MineAmbience : MonoBehaviour
{

	private HawkNetworkObject networkObject;
	private WobblySoundEmitter soundEmitter;

	/// <summary>
	/// Last value applied, kept so OnFirstLocalPlayerEnter can apply it again.
	/// </summary>
	private bool bSecret;

	private byte RPC_CLIENT_SET_SECRET;

	void Awake()
	{
		var networkBehavior = GetComponent<HawkNetworkBehaviour>();
		if (networkBehavior)
		{
			networkBehavior.networkStart.AddCallback(NetworkStart);
			networkBehavior.registerRPCs.AddCallback(RegisterRPCs);
		}

		soundEmitter = GetComponent<WobblySoundEmitter>();
		if (soundEmitter)
		{
			soundEmitter.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
		}
	}

	void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_SET_SECRET = networkObject.RegisterRPC(ClientSetSecret);
	}

	void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	public void SetSecret(bool bOn)
	{
		// A call on a client only changes its own sound; only the server sends the change to
		// others.
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_SET_SECRET, true, RPCRecievers.Everyone, bOn);
		}

		SetSecret_Internal(bOn);
	}

	private void SetSecret_Internal(bool bOn)
	{
		bSecret = bOn;

		if (soundEmitter)
		{
			var eventInstance = soundEmitter.GetEventInstance();
			if (eventInstance.isValid())
			{
				// true becomes 1 and false becomes 0; nothing is applied while the event instance
				// is not valid.
				eventInstance.setParameterByName("JobSecret", System.Convert.ToInt32(bOn));
			}
		}
	}

	private void OnFirstLocalPlayerEnter(PlayerCharacter character)
	{
		SetSecret_Internal(bSecret);
	}

	#region RPCS

	private void ClientSetSecret(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already applied this value in SetSecret.
		if (networkObject.IsServer())
		{
			return;
		}

		SetSecret_Internal(reader.ReadBoolean());
	}

	#endregion
}
