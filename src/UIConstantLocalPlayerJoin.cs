/*
 * Join prompt for one player that shows the InputGlyphs sprite for an action and asks for it again
 * once a second, so later changes in the returned glyph appear within a second.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIConstantLocalPlayerJoin : UIElement
{
    private const float GLYTH_UPDATE_INTERVAL = 1f;

    #region UI

    [SerializeField]
    private Image image;

    #endregion

    private Rewired.Player player;
    private string action;

    private float glythUpdateTime;

    public void Show(string action, Rewired.Player player)
    {
        // While showing, further Show calls are ignored and keep the earlier action and player.
        if (IsShowing())
            return;

        base.Show();

        this.action = action;
        this.player = player;

        UpdateGlyth();
    }

    private void UpdateGlyth()
    {
        if (player == null || !image)
            return;

        Sprite glyth = InputGlyphs.GetGlyph(player, action);
        // If no glyph is found, the previous sprite stays.
        if (glyth)
        {
            image.sprite = glyth;
        }
    }

    private void Update()
    {
        if (Time.time - glythUpdateTime >= GLYTH_UPDATE_INTERVAL)
        {
            glythUpdateTime = Time.time;
            UpdateGlyth();
        }
    }
}
