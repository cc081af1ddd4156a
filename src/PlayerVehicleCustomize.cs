/*
 * Provides vehicle customisation components that hook into the network object's start and RPC
 * registration, and that follow a WorldDynamicObject when it is replaced. PlayerVehicleCustomize
 * routes imports of customisation data to the server. On the server, or with no network object, it
 * applies the data itself; on a client it serialises the data and sends it by RPC, and only the
 * server's handler applies it. Subclasses fill exported data and react to imported data through
 * the OnExport and OnImport hooks.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public abstract class PlayerVehicleCustomizeBase : MonoBehaviour, ISerializationCallbackReceiver
{
	protected HawkNetworkBehaviour networkBehaviour;
	protected HawkNetworkObject networkObject;
	protected WorldDynamicObject worldDynamicObject;

	public abstract VehicleCustomizeDataBase ExportVehicleCustomizeData();

	public abstract void ImportVehicleCustomizeData(VehicleCustomizeDataBase customizeData);

	/// <summary>
	/// Callbacks are hooked only when the components exist, so networkObject stays null without a
	/// HawkNetworkBehaviour.
	/// </summary>
	protected virtual void Awake()
	{
		networkBehaviour = GetComponent<HawkNetworkBehaviour>();
		if (networkBehaviour != null)
		{
			networkBehaviour.networkStart.AddCallback(NetworkStart);
			networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
		}

		worldDynamicObject = GetComponent<WorldDynamicObject>();
		if (worldDynamicObject)
		{
			worldDynamicObject.onReplacement += OnReplacement;
		}
	}

	protected virtual void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {
    }

    /// <summary>
    /// Finds the customise component on the replacing object and passes it to
    /// OnReplacementCustomize so subclasses can copy their state across; a missing behaviour or
    /// component is ignored.
    /// </summary>
    protected virtual void OnReplacement(HawkNetworkObject replacementObject)
    {
		if (replacementObject == null)
		{
			return;
		}

		HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();

		if (networkBehaviour)
		{
			PlayerVehicleCustomizeBase playerVehicleCustomize = networkBehaviour.GetComponent<PlayerVehicleCustomizeBase>();
			if (playerVehicleCustomize)
			{
				OnReplacementCustomize(playerVehicleCustomize);
			}
		}
	}

	protected virtual void OnReplacementCustomize(PlayerVehicleCustomizeBase replacement)
	{
	}

	public virtual void OnBeforeSerialize()
	{
	}

	public virtual void OnAfterDeserialize()
	{
	}
}

public class PlayerVehicleCustomize : PlayerVehicleCustomizeBase
{

    /// <summary>
    /// Holds the RPC id returned by RegisterRPC; it is only valid after RegisterRPCs has run.
    /// </summary>
    private byte RPC_SERVER_VEHICLE_IMPORT_CUSTOMIZE_DATA;

	protected Renderer[] renderers;
	protected MaterialPropertyBlock materialProperty;

	protected override void Awake()
	{
		base.Awake();

		renderers = GetComponentsInChildren<Renderer>();
		materialProperty = new MaterialPropertyBlock();
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
		base.RegisterRPCs(networkObject);

		RPC_SERVER_VEHICLE_IMPORT_CUSTOMIZE_DATA = networkObject.RegisterRPC(ServerVehicleImportCustomizeData);
	}

	protected virtual void ApplyProperty()
	{
		if (materialProperty == null)
		{
			return;
		}

		// Renderers were collected once in Awake; any destroyed since then are skipped.
		foreach (Renderer renderer in renderers)
		{
			if (renderer)
			{
				renderer.SetPropertyBlock(materialProperty);
			}
		}
	}

	private void ServerVehicleImportCustomizeData(HawkNetReader reader, HawkRPCInfo info)
    {
		// Clients receive this RPC too and ignore it, so the data is applied once, on the server.
		if (networkObject.IsServer() == false)
		{
			return;
		}

        // ExportVehicleCustomizeData supplies an object of this component's data type, on which
        // the received bytes are deserialized; a null result is ignored.
        VehicleCustomizeDataBase data = ExportVehicleCustomizeData().Deserialize<VehicleCustomizeDataBase>(reader.ReadBytesAndSize());
        if(data != null)
        {
            ImportVehicleCustomizeData(data);
        }
    }

    public override VehicleCustomizeDataBase ExportVehicleCustomizeData()
    {
        VehicleCustomizeData data = new VehicleCustomizeData();
        return OnExportVehicleCustomizeData(data);
    }

    protected virtual VehicleCustomizeDataBase OnExportVehicleCustomizeData(VehicleCustomizeDataBase data)
    {
        return data;
    }

    public override void ImportVehicleCustomizeData(VehicleCustomizeDataBase customizeData)
	{
		if (customizeData == null)
		{
			return;
		}

		if ((networkObject == null) || (networkObject.IsServer()))
		{
			OnImportVehicleCustomizeData(customizeData);
		}
		else
		{
			networkObject.SendRPC(RPC_SERVER_VEHICLE_IMPORT_CUSTOMIZE_DATA, RPCRecievers.All, customizeData.SerializeNonAlloc());
		}
	}

	protected virtual void OnImportVehicleCustomizeData(VehicleCustomizeDataBase data)
    {
	}
}
