/*
 * Reports a present count, fills a caller-supplied list with GUID strings, and exposes its
 * GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IPresentCount
{
    int GetPresentCount();
    void GetPresentGUIDs(List<string> guids);

    GameObject GetGameObject();
}
