/*
 * Clothing piece whose particles and extra objects are switched on and off by a button, with bit 0
 * of the custom mask holding the state. Pressing the mapped button flips the bit through SetOn.
 * The visuals change in SetOn_Internal, called from OnCustomMaskUpdated with the bit read back
 * from the mask. For the local player, an input hint names the next state. The piece is switched
 * off when ready, and switched off with the hint removed when destroyed.
 */
using Rewired;
using UnityEngine;

public class ClothingToggleParticle : ClothingCustom
{
    /// <summary>
    /// Rewired action name, used both to look up the button id and as the key of the input hint.
    /// </summary>
    private const string Rewired_ToggleString = "Character_Special_02";

    [SerializeField]
    private BaseParticle[] particles;
    [SerializeField]
    private GameObject[] showWhenOn;

    [SerializeField]
    private string displayText = "Clothing";

    private InputHintAction inputAction;

    private int rewired_ToggleID;

    public ClothingToggleParticle()
    {
        inputAction = new InputHintAction(OnToggle);
    }

    protected override void Awake()
    {
        base.Awake();

        rewired_ToggleID = ReInput.mapping.GetActionId(Rewired_ToggleString);
    }

    /// <summary>
    /// Re-adds the hint on every clothing update, so its text follows the current bit.
    /// </summary>
    protected override void ClothingUpdate(Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        SetInputHintVisible(true);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        SetOn_Internal(IsOn());
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);

        SetOn(false);
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        SetInputHintVisible(false);
        SetOn(false);
    }

    /// <summary>
    /// Called through the input hint; acts only on the frame the button goes down.
    /// </summary>
    private void OnToggle(InputHintData hintData, Player player)
    {
        if (!player.GetButtonDown(rewired_ToggleID))
            return;

        bool bCurrentlyOn = IsOn();
        SetOn(!bCurrentlyOn);

        SetInputHintVisible(true);
    }

    private void SetInputHintVisible(bool bVisible)
    {
        if (!playerController || !playerController.IsLocal())
            return;

        PlayerControllerInputHint controllerInputHint = playerController.GetPlayerControllerInputHint();
        if (!controllerInputHint)
            return;

        if (bVisible)
        {
            // Names the opposite of the current state: with bit 0 set, the hint reads "Turn Off"
            // followed by the display text.
            string toggleString = GetCustomBit(0) ? "Off" : "On";
            controllerInputHint.AddHint(this, Rewired_ToggleString, $"Turn {toggleString} {displayText}", inputAction);
        }
        else
        {
            controllerInputHint.RemoveHint(this, Rewired_ToggleString);
        }
    }

    private void SetOn(bool bOn)
    {
        SetCustomBit(0, bOn);
    }

    /// <summary>
    /// Plays or stops every assigned particle and sets each extra object active to match; null
    /// entries are skipped.
    /// </summary>
    private void SetOn_Internal(bool bOn)
    {
        if (bOn)
        {
            for (int i = 0; i < particles.Length; i++)
            {
                if (!particles[i])
                    continue;

                particles[i].Play();
            }
        }
        else
        {
            for (int i = 0; i < particles.Length; i++)
            {
                if (!particles[i])
                    continue;

                particles[i].Stop();
            }
        }

        for (int i = 0; i < showWhenOn.Length; i++)
        {
            if (showWhenOn[i])
                showWhenOn[i].SetActive(bOn);
        }
    }

    private bool IsOn()
    {
        return GetCustomBit(0);
    }
}
