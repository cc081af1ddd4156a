/*
 * In-game rainbow-board element that tints its stand image with the colour passed in, when an
 * image is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedRainbowBoardInGame : UIPlayerBasedElement
{
    [SerializeField]
    private Image currentStandImage;

    public void SetCurrentStandColor(Color color)
    {
        if (currentStandImage)
        {
            currentStandImage.color = color;
        }
    }
}
