/*
 * Applies a primary colour to all child renderers through a shared MaterialPropertyBlock and
 * replicates it from server to clients. SetPrimaryColour stores and applies the colour, then sends
 * it by RPC when running on the server. If the network object does not exist yet, the send is held
 * until NetworkStart runs on the server. Clients apply a received colour without sending it back,
 * and the colour is also copied to a replacement object and into exported customisation data.
 */
using HawkNetworking;
using UnityEngine;

[ExecuteInEditMode]
public class PlayerVehicleCustomizeColour : PlayerVehicleCustomize
{
    byte RPC_CLIENT_VEHICLE_CUSTOMIZE_CHANGED_COLOUR;

	[SerializeField]
	protected Color defaultPrimaryColor = Color.white;
	private Color primaryColor;
	private bool bPendSend;

	private static readonly int COLOR_PROPERTY_ID = Shader.PropertyToID("_ReplaceColor");
	
	protected override void Awake()
	{
		base.Awake();

		SetPrimaryColour(defaultPrimaryColor, false);
	}

	protected virtual void OnValidate()
	{
		SetPrimaryColour(defaultPrimaryColor, false);
	}

	protected override void OnReplacementCustomize(PlayerVehicleCustomizeBase replacement)
	{
		base.OnReplacementCustomize(replacement);

		PlayerVehicleCustomizeColour customize = replacement as PlayerVehicleCustomizeColour;

		if (customize)
		{
			customize.SetPrimaryColour(primaryColor);
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_VEHICLE_CUSTOMIZE_CHANGED_COLOUR = networkObject.RegisterRPC(ClientVehicleCustomizeChangedColour);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Sends a colour that was set before the network object existed, once this instance turns
		// out to be the server.
		if (bPendSend && networkObject.IsServer())
		{
			bPendSend = false;

			ServerSendVehicleCustomizeColor();
		}
	}

	public void SetPrimaryColour(Color color, bool bServerReplicate=true)
    {
		color.SetColorHDR(1f);
		// Alpha always comes from defaultPrimaryColor, whatever the caller passed.
		color.a = defaultPrimaryColor.a;

		primaryColor = color;

		// Until Awake has collected renderers, the colour is only stored; it is neither applied
		// nor replicated.
		if (renderers == null)
		{
			return;
		}

		if (materialProperty != null)
		{
			materialProperty.SetColor(COLOR_PROPERTY_ID, color);
		}

		ApplyProperty();

		if (bServerReplicate)
		{
			if (networkObject != null)
			{
				bPendSend = false;	// clobber any pended.

				if (networkObject.IsServer())
				{
					ServerSendVehicleCustomizeColor();
				}
			}
			else
			{
				bPendSend = true;
			}
		}
	}

	public void RndPrimaryColour()
	{
		// Any hue, full saturation, and brightness between 0.7 and 1.
		SetPrimaryColour(Random.ColorHSV(0f, 1f, 1f, 1f, 0.7f, 1f));
	}

	public Color GetPrimaryColour()
	{
		return primaryColor;
	}

	public override void OnAfterDeserialize()
	{
		base.OnAfterDeserialize();

		// After Unity deserialises the component, the stored colour falls back to the default.
		primaryColor = defaultPrimaryColor;
	}

	public override VehicleCustomizeDataBase ExportVehicleCustomizeData()
	{
		VehicleCustomizeColourData data = new VehicleCustomizeColourData();

		return OnExportVehicleCustomizeData(data);
	}

	protected override VehicleCustomizeDataBase OnExportVehicleCustomizeData(VehicleCustomizeDataBase data)
	{
		VehicleCustomizeColourData colourData = data as VehicleCustomizeColourData;

		if (colourData != null)
		{
			colourData.primaryColor = primaryColor;
		}

		return base.OnExportVehicleCustomizeData(data);
	}

	protected override void OnImportVehicleCustomizeData(VehicleCustomizeDataBase data)
	{
		base.OnImportVehicleCustomizeData(data);

		if (data is VehicleCustomizeColourData colourData)
        {
			SetPrimaryColour(colourData.primaryColor);
		}
	}

	void ServerSendVehicleCustomizeColor()
    {
		if ((networkObject == null) || (networkObject.IsServer() == false))
        {
            return;
        }

		networkObject.SendRPC(RPC_CLIENT_VEHICLE_CUSTOMIZE_CHANGED_COLOUR, true, RPCRecievers.AllBuffered, primaryColor);
	}

	void ClientVehicleCustomizeChangedColour(HawkNetReader reader, HawkRPCInfo info)
    {
		if (networkObject.IsServer())
        {
            return;
        }

        // bServerReplicate defaults to true, but on a client networkObject exists and is not the
        // server, so nothing is sent back.
        SetPrimaryColour(reader.ReadColor());
    }

}
