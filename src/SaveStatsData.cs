/*
 * Save file for statistics, holding a serialized count of toxic waste barrels fed and a change
 * callback. Its ISaveGame hooks do nothing, and it always reports valid.
 */
using System;
using UnityEngine;

[Serializable]
public class SaveStatsData : ISaveGame
{
	#region Members

	public Action<SaveStatsData> onStatChanged;

	[SerializeField]
	private int toxicWasteBarrelsFed;

	#endregion

	#region ISaveGame interface

	public void Default()
	{
	}

	public void PreSave()
	{
	}

	public void PostLoad()
	{
	}

	public bool IsValid()
	{
		return true;
	}
	
	#endregion
}
