/*
 * Player canvas that displays a texture in a RawImage. Show turns gameplay input off and Hide
 * turns it back on, so the input lock follows visibility. SetTextureDisplay does nothing when no
 * image is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedArcadeMachineCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private RawImage image = null;

    public void SetTextureDisplay(Texture texture)
    {
        if (image)
        {
            image.texture = texture;
        }
    }

    public override void Show()
    {
        base.Show();
        // Input is disabled after base.Show, and in Hide it is re-enabled after base.Hide.
        SetGameplayInputEnabled(false);
    }

    public override void Hide()
    {
        base.Hide();
        SetGameplayInputEnabled(true);
    }
}
