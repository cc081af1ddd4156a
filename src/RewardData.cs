/*
 * Base for reward assets, which deliver rewards through Reward and RewardInternal and carry a
 * stored asset id.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public abstract class RewardData : ScriptableObject
{
    [SerializeField]
    [HawkReadOnly]
    private string assetid;
    
    public abstract void Reward(IList<PlayerController> playerControllers);
    protected abstract void RewardInternal(IList<PlayerController> playerControllers, params object[] args);

	/// <summary>
	/// Empty hook so subclasses can override validation.
	/// </summary>
	protected virtual void OnValidate()
	{

	}

	/// <summary>
	/// Returns Guid.Empty when the stored text is empty or not a valid GUID.
	/// </summary>
	public Guid GetAssetid()
    {
        if (System.Guid.TryParse(assetid, out Guid result))
        {
            return result;
        }
        return Guid.Empty;
    }
}
