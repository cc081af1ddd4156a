/*
 * Shows one voter's picture in a vote slot by putting the given texture on the RawImage, if one is
 * assigned.
 */
using TMPro;
using UnityEngine;
using HawkNetworking;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class QuizMasterPlayerVote : MonoBehaviour
{
    [SerializeField]
    RawImage playerImage = default;

    public void SetTexture(Texture texture)
    {
        if (playerImage)
        {
            playerImage.texture = texture;
        }
    }
}
