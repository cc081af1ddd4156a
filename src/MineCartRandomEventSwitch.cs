/*
 * Mine-cart event that shows its list of content objects while picked and hides them when
 * unpicked.
 */
using System.Collections.Generic;
using UnityEngine;

public class MineCartRandomEventSwitch : MineCartRandomEvent
{
    [SerializeField]
    private List<GameObject> contents;

    /// <summary>
    /// Remembered so content added later starts in the same shown or hidden state as the rest.
    /// </summary>
    private bool bPicked;

    public void AddContent(GameObject content)
    {
        contents.Add(content);
        content.SetActive(bPicked);
    }

    public void RemoveContent(GameObject content)
    {
        // Removing leaves the object's active state as it was.
        contents.Remove(content);
    }

    protected override void OnPick()
    {
        bPicked = true;
        foreach (GameObject content in contents)
        {
            if (content)
            {
                content.SetActive(value: true);
            }
        }
    }

    protected override void OnUnpick()
    {
        bPicked = false;
        foreach (GameObject content in contents)
        {
            if (content)
            {
                content.SetActive(value: false);
            }
        }
    }
}
