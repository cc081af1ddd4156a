/*
 * Pairs behaviour names with Addressables asset references and stores the pairs as an array in an
 * asset. SetData replaces the whole array and keeps the array object it was given rather than
 * copying it.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public class NetworkBehaviourAssetData
{
	public string behaviourName;
	public AssetReference assetReference;
}

[CreateAssetMenu(fileName = "NetworkBehavioursAssetData", menuName = "ScriptableObjects/Data/NetworkBehavioursAssetData", order = 1)]
public class NetworkBehavioursAssetData : ScriptableObject
{
	#region Members

	[SerializeField]
	private NetworkBehaviourAssetData[] behaviourDatas;

	#endregion

	#region Public Functions
	public void SetData(NetworkBehaviourAssetData[] behaviourDatas)
	{
		this.behaviourDatas = behaviourDatas;
	}

	public NetworkBehaviourAssetData[] GetNetworkBehaviourDatas()
	{
		return behaviourDatas;
	}
	#endregion
}
