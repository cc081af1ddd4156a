/*
 * Shows or hides a set list of objects together by toggling each one's active state, skipping
 * empty slots in the array.
 */
using UnityEngine;

public class GameObjectShowGUID : MonoBehaviour, IShowGUID
{
    [SerializeField]
    private GameObject[] visibleObjects;

    public void SetVisible(bool bVisible)
    {
        for (int i = 0; i < visibleObjects.Length; i++)
        {
            if (visibleObjects[i])
            {
                visibleObjects[i].SetActive(bVisible);
            }
        }
    }
}
