using UnityEngine;

/// <summary>
/// Serialized pairing of a mission category with the content area its entries go into.
/// </summary>
[System.Serializable]
public class UIToDoMissionCategoryContent
{
	public WorldMissionCategory category;
	public RectTransform content;
}
