using System.Collections;
using Rewired;
using UnityEngine;

/// <summary>
/// The ancient trial hat. Its wearer presses the gadget button to shoot a beam from the hat; custom
/// bit 0 is set for as long as the beam shows. The server looks for the trial pillar the hat faces
/// (AncientTrialHatInteractor) and makes it the beam's target; the pillar activates when the beam
/// ends.
/// </summary>
public class ClothingAncientTrialHat : ClothingCustom
{
    private const string Rewired_BeamString = "Character_Special_01";
    /// <summary>
    /// Length of a beam that has no target.
    /// </summary>
    private const float BeamLength = 200.0f;

    [SerializeField] private Transform beamOrigin;
    [SerializeField] private LineRenderer beamRenderer;
    [SerializeField, Tooltip("Seconds the beam shows before its target activates")]
    private float beamSeconds = 1.0f;

    private int rewired_BeamID;

    private InputHintAction inputAction;

    private AncientTrialHatInteractor interactor;
    private Coroutine beamCoroutine;

    public ClothingAncientTrialHat()
    {
        inputAction = new InputHintAction(OnBeamInput);
    }

    protected override void Awake()
    {
        base.Awake();

        rewired_BeamID = ReInput.mapping.GetActionId(Rewired_BeamString);

        if (!beamOrigin)
        {
            beamOrigin = transform;
        }

        if (beamRenderer)
        {
            beamRenderer.positionCount = 2;
            beamRenderer.enabled = false;
        }
    }

    protected override void ClothingUpdate(Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        // No prompt while a beam is out, so it cannot be fired again until it ends.
        SetInputHintVisible(bInputEnabled && !bInEnteredAction && IsAllowedCustom() && !GetCustomBit(0));
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);

        // A bit left over from a previous wearer is cleared by the server.
        if (IsServer() && GetCustomBit(0))
        {
            SetCustomBit(0, false);
        }
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);

        SetInputHintVisible(false);
        StopBeam();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        SetInputHintVisible(false);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
        if (GetCustomBit(0))
        {
            StopBeam();
            beamCoroutine = StartCoroutine(Beam());
        }
        else
        {
            StopBeam();
        }
    }

    /// <summary>
    /// Server only: the pillar this hat's beam hit (see AncientTrialHatInteractor).
    /// </summary>
    public void SetInteractor(AncientTrialHatInteractor interactor)
    {
        this.interactor = interactor;
    }

    private IEnumerator Beam()
    {
        if (IsServer())
        {
            AncientTrialHatInteractor facingInteractor = AncientTrialHatInteractor.GetClosestFacingInteractor(beamOrigin.position, beamOrigin.forward, BeamLength);
            if (facingInteractor)
            {
                facingInteractor.ServerSetAsInteractor(characterCustomize, beamSeconds);
            }
        }

        if (beamRenderer)
        {
            beamRenderer.enabled = true;
        }

        float startTime = Time.time;
        while (Time.time - startTime < beamSeconds)
        {
            if (beamRenderer)
            {
                Vector3 start = beamOrigin.position;
                Vector3 end = interactor && interactor.GetHatBeamTarget() ? interactor.GetHatBeamTarget().position : start + beamOrigin.forward * BeamLength;
                beamRenderer.SetPosition(0, start);
                beamRenderer.SetPosition(1, end);
            }

            yield return null;
        }

        beamCoroutine = null;
        StopBeam();

        if (IsServer())
        {
            SetCustomBit(0, false);
        }
    }

    private void StopBeam()
    {
        if (beamCoroutine != null)
        {
            StopCoroutine(beamCoroutine);
            beamCoroutine = null;
        }

        if (beamRenderer)
        {
            beamRenderer.enabled = false;
        }

        interactor = null;
    }

    private void OnBeamInput(InputHintData hintData, Player player)
    {
        if (player.GetButtonDown(rewired_BeamID) && !GetCustomBit(0))
        {
            SetCustomBit(0, true);
        }
    }

    private void SetInputHintVisible(bool bVisible)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerInputHint inputHint = playerController.GetPlayerControllerInputHint();
        if (!inputHint)
        {
            return;
        }

        if (bVisible)
        {
            inputHint.AddHint(this, Rewired_BeamString, "Use Ancient Hat", inputAction);
        }
        else
        {
            inputHint.RemoveHint(this, Rewired_BeamString);
        }
    }
}
