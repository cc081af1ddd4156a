/*
 * Forwards a TouchInteractButton press to a GreenScreen located by GUID and asks it to switch to
 * this button's material index. Nothing happens unless greenScreenGuid parses and the first
 * GUIDComponent found carries a GreenScreen, and SetMaterialIndex itself only acts on the server.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
[RequireComponent(typeof(TouchInteractButton))]
public class GreenScreenButton : MonoBehaviour
{
    [SerializeField]
    private string greenScreenGuid;

    [SerializeField]
    private byte materialIndex;

    private void Start()
    {
        var button = GetComponent<TouchInteractButton>();
        if (button)
        {
            button.onButtonPressed.AddListener(OnButtonPressed);
        }
    }

    private void OnButtonPressed()
    {
        if (Guid.TryParse(greenScreenGuid, out Guid greenGuid))
        {
            var guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(greenGuid);
            if (guidComponent)
            {
                var greenScreen = guidComponent.GetComponent<GreenScreen>();
                if (greenScreen)
                {
                    greenScreen.SetMaterialIndex(materialIndex);
                }
            }
        }
    }
}
