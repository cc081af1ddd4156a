/*
 * Defines a serializable record for a minimap icon, holding a title, a description and an optional
 * override sprite. It also defines an asset that stores one such record so it can be shared by
 * reference.
 */
using System;
using UnityEngine;

[Serializable]
public class MinimapIconMapInfo
{
	[SerializeField]
	private Sprite overrideIcon;

	[SerializeField]
	private string title;

	[SerializeField]
	private string description;
	
	/// <summary>
	/// This parameterless constructor serves serialization and lets callers fill the fields later
	/// through the setters.
	/// </summary>
	public MinimapIconMapInfo()
	{

	}

	/// <summary>
	/// overrideIcon defaults to null, so callers may omit the sprite.
	/// </summary>
	public MinimapIconMapInfo(string title, string description, Sprite overrideIcon = null)
    {
		this.overrideIcon = overrideIcon;
		this.title = title;
		this.description = description;
	}

	public void SetOverrideIcon(Sprite overrideIcon)
	{
		this.overrideIcon = overrideIcon;
	}

	public void SetTitle(string title)
	{
		this.title = title;
	}

	public void SetDescription(string description)
	{
		this.description = description;
	}

	public Sprite GetOverrideIcon()
	{
		return overrideIcon;
	}

	public string GetTitle()
	{
		return title;
	}

	public string GetDescription()
	{
		return description;
	}
}

[CreateAssetMenu(fileName = "MinimapIconMapInfoData", menuName = "ScriptableObjects/Data/MinimapIconMapInfoData", order = 1)]
public class MinimapIconMapInfoData : ScriptableObject
{
	[SerializeField]
	private MinimapIconMapInfo data;

	/// <summary>
	/// Returns the stored instance rather than a copy, so setter calls on it change the data every
	/// holder of this asset sees.
	/// </summary>
	public MinimapIconMapInfo GetInfoData()
	{
		return data;
	}
}
