/*
 * A large container that stores a science package of liquid, ore and vegetable, and shows a liquid
 * level. The server calls SetFilled, which applies the change locally and sends the same arguments
 * to clients; the client handler skips the server. Each side runs a coroutine that raises the
 * liquid's Y scale over the given time and keeps the splash particle playing. Colour changes from
 * PropColour recolour the splash particle, and SetColor only acts on the server.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(PropColour))]
public class MountainBaseScienceLargeContainer : HawkNetworkBehaviour
{
	[SerializeField] private Transform liquidTransform;
	[SerializeField] private BaseParticle splashParticle;

    private byte RPC_CLIENT_SET_FILLED = 0;

	private bool bFilled = false;
	private Coroutine fillCoroutine;

	private SciencePackage sciencePackage = new SciencePackage();

    private PropColour propColour;

    protected override void Awake()
	{
		base.Awake();

		if (liquidTransform)
		{
			// The liquid starts empty, with a Y scale of 0.
			liquidTransform.localScale = new Vector3(1.0f, 0.0f, 1.0f);
		}

        propColour = GetComponent<PropColour>();
        if (propColour)
        {
			propColour.onColourChanged += OnColorChanged;
        }
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_FILLED = networkObject.RegisterRPC(ClientSetFilled);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	private void OnColorChanged(Color color)
	{
        if (splashParticle)
        {
            ParticleSystem particleSystem = splashParticle.GetComponent<ParticleSystem>();
            if (particleSystem)
            {
                ParticleSystem.MainModule main = particleSystem.main;
                main.startColor = color;
            }
        }
    }

    public void SetColor(Color color)
	{
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (propColour)
        {
            propColour.SetPrimaryColour(color);
        }
    }

    public void SetFilled(bool bFilled, float timeInSeconds = 0.0f, float fillPercentage = 1.0f)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		SetFilled_Internal(bFilled, timeInSeconds, fillPercentage);
		networkObject.SendRPC(RPC_CLIENT_SET_FILLED, RPCRecievers.AllClients, bFilled, timeInSeconds, fillPercentage);
	}

	private void SetFilled_Internal(bool bFilled, float timeInSeconds = 0.0f, float fillPercentage = 1.0f)
	{
		this.bFilled = bFilled;

		// A new fill cancels the running one and continues from whatever scale that fill had
		// reached.
		if (fillCoroutine != null)
		{
			StopCoroutine(fillCoroutine);
		}

		if (bFilled)
		{
			fillCoroutine = StartCoroutine(Filling(timeInSeconds, fillPercentage));
		}
		else if (liquidTransform)
		{
			liquidTransform.localScale = new Vector3(1.0f, 0.0f, 1.0f);
		}
	}

	private IEnumerator Filling(float timeInSeconds, float fillPercentage)
	{
		if (liquidTransform == null)
		{
			yield break;
		}

		float inTime = 0.0f;
		float time = Time.time;
		// The fill adds to the current scale instead of starting from zero. For example, starting
		// at 0 with 3 s and one third, the scale is about 0.167 after 1.5 s and reaches 0.333.
		Vector3 startScale = liquidTransform.localScale;

		if (splashParticle)
		{
			splashParticle.Play();
		}

		while (inTime <= 1.0f)
		{
			yield return null;

			inTime = (Time.time - time) / timeInSeconds;

			// Replays the splash whenever it stops, so it keeps going for the whole fill.
			if (splashParticle && !splashParticle.IsPlaying())
			{
				splashParticle.Play();
			}

			liquidTransform.localScale = startScale + new Vector3(0.0f, Mathf.Clamp01(inTime) * fillPercentage, 0.0f);
		}
	}

	private void ClientSetFilled(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}

		bool bFilled = reader.ReadBoolean();
		float timeInSeconds = reader.ReadSingle();
		float fillPercentage = reader.ReadSingle();
		SetFilled_Internal(bFilled, timeInSeconds, fillPercentage);
	}

	public void SetScienceLiquid(ScienceLiquid scienceLiquid)
	{
		// These setters only change this instance's package. Nothing is sent over the network
		// here.
		sciencePackage.scienceLiquid = scienceLiquid;
	}

	public void SetScienceOre(ScienceOre scienceOre)
	{
		sciencePackage.scienceOre = scienceOre;
	}

	public void SetScienceVegitable(ScienceVegitable scienceVegitable)
	{
		sciencePackage.scienceVegitable = scienceVegitable;
	}

	public SciencePackage GetSciencePackage()
	{
		return sciencePackage;
	}

    public Color GetColor()
	{
        // Falls back to white when no PropColour is found.
        PropColour propColour = GetComponent<PropColour>();
        if(propColour)
        {
            return propColour.GetPrimaryColor();
        }
        return Color.white;
    }
}
