/*
 * Gives a GameObject a persistent GUID, serialized as a string, and registers it with
 * GUIDComponentManager once the network behaviours beneath it are ready. The first time PerFrame
 * runs, it collects child HawkNetworkBehaviours that still lack a network object and subscribes to
 * each one's networkPost. As each callback arrives, that behaviour leaves the list, and when the
 * list is empty Ready performs the one-time Assign. SetGUID fires the pre and post events around
 * the change, and it unassigns and reassigns when Ready has already registered the component.
 * OnDestroy unassigns, and Reset creates a fresh GUID when Unity resets the component in the
 * editor.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

public class GUIDComponent : MonoBehaviour
{
    public Action<GUIDComponent> onPreGUIDChanged;
    public Action<GUIDComponent> onPostGUIDChanged;

    [SerializeField]
    [HawkReadOnly]
    private string guidString;
    private Guid guid;

    private List<HawkNetworkBehaviour> waitingBehaviours = null;
    private bool bReady = false;
    private bool bTryParsed = false;

    private void Start()
    {
        PerFrameManager.Run(PerFrame);
    }

    private void PerFrame()
    {
        if (!this || !gameObject)
        {
            return; // We are going to be destroyed this frame, no point in running the rest.
        }

        // Building the list only when it is null makes any later PerFrame call skip straight to
        // the empty check.
        if (waitingBehaviours == null)
        {
            waitingBehaviours = new List<HawkNetworkBehaviour>();
            GetComponentsInChildren(waitingBehaviours);

            // Walking backwards keeps RemoveAt from skipping the element that slides into the
            // removed slot.
            for (int i = waitingBehaviours.Count - 1; i >= 0; i--)
            {
                if (waitingBehaviours[i].networkObject == null)
                {
                    waitingBehaviours[i].networkPost.AddCallback(NetworkPost);
                }
                else
                {
                    waitingBehaviours.RemoveAt(i);
                }
            }
        }

        // When nothing is waiting, Ready runs at once, and repeated calls are harmless because
        // Ready returns early once bReady is set.
        if (waitingBehaviours.Count == 0)
        {
            Ready();
        }
    }

    private void NetworkPost(HawkNetworkObject networkObject)
    {
        WaitBehaviourComplete(networkObject);
    }

    private void WaitBehaviourComplete(HawkNetworkObject networkObject)
    {
        // The behaviour is looked up through the posted object's GetNetworkBehaviour, and the last
        // removal triggers Ready.
        waitingBehaviours.Remove(networkObject.GetNetworkBehaviour());
        if (waitingBehaviours.Count == 0)
        {
            Ready();
        }
    }

    private void Ready()
    {
        if (bReady)
        {
            return;
        }

        bReady = true;

        if (GUIDComponentManager.Instance)
        {
            GUIDComponentManager.GetRawInstance().Assign(this);
        }
    }

    private void OnDestroy()
    {
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.GetRawInstance().Unassign(this);
        }
    }

    private void Reset()
    {
        GenerateNewGUID();
    }

    public void GenerateNewGUID()
    {
        guidString = Guid.NewGuid().ToString();
        Guid.TryParse(guidString, out guid);
    }

    public void SetGUID(Guid guid)
    {
        SetGUID(guid.ToString());
    }

    public void SetGUID(string guidString)
    {
        onPreGUIDChanged?.Invoke(this);

        // Only re-register once Ready has done the first Assign. Before that, Ready will register
        // with the new GUID. The old entry is taken out while the old GUID is still held.
        bool bReassign = bReady && GUIDComponentManager.Instance;
        if (bReassign)
        {
            GUIDComponentManager.GetRawInstance().Unassign(this);
        }

        // If parsing fails, TryParse sets guid to Guid.Empty while guidString keeps its previous
        // text.
        if (Guid.TryParse(guidString, out guid))
        {
            bTryParsed = true;
            this.guidString = guidString;
        }
        else
        {
            Debug.LogError("GUID isn't valid", gameObject);
        }

        // Reinsert us so that we're in the correct dictionary
        if (bReassign)
        {
            GUIDComponentManager.GetRawInstance().Assign(this);
        }

        onPostGUIDChanged?.Invoke(this);
    }

    public Guid GetGUID()
    {
        // The guid field is not serialized, so after loading only guidString holds the value, and
        // the first call parses it.
        if (!bTryParsed)
        {
            bTryParsed = true;
            Guid.TryParse(guidString, out guid);
        }
        return guid;
    }

    public string GetGUIDString()
    {
        return guidString;
    }
}
