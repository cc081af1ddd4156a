/*
 * Plays a paged mission cutscene with an FMOD sound event. Show resets the page index, starts the
 * event if none is live, fades the image to no alpha and activates every page. LateUpdate advances
 * one page on each UISubmit press from the first local player, hiding the current page and cueing
 * the event. After the last page the fader runs to full alpha and its finish callback hides this
 * element, while Hide or OnDestroy stops and releases the event.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;

public class UIMissionCutscenePages : UIElement
{

    [SerializeField]
    [EventRef]
    private string soundEvent = "event:/Cutscenes/Cutscene_Intro_GrannysHouse";


    [SerializeField]
    private UIMissionCutscenePage[] pages;

    [SerializeField]
    private UIImageAlphaFade alphaFader;

    [SerializeField]
    private Image buttonImage;

    /// <summary>
    /// Counts the pages already passed; it equals pages.Length once the cutscene has run through.
    /// </summary>
    private int currentPageIndex = 0;

    /// <summary>
    /// Struct handle; clearHandle makes isValid false, which is how the code marks the event as
    /// gone.
    /// </summary>
    private FMOD.Studio.EventInstance eventInstance;

    protected override void OnEnable()
    {
        base.OnEnable();

        if (alphaFader)
        {
            alphaFader.onAlphaFadeFinished += OnAlphaFadeFinished;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        if (alphaFader)
        {
            alphaFader.onAlphaFadeFinished -= OnAlphaFadeFinished;
        }
    }

    private void OnAlphaFadeFinished()
    {
        // Fades that end before the last page, such as the one started by Show, leave the element
        // showing.
        if (pages.Length <= currentPageIndex)
        {
            Hide();
        }
    }

    private void LateUpdate()
    {
        if (pages == null) { return; }

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();

        if (playerController == null) { return; }

        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();

        // Input counts only while the first local player's UI input is on.
        if (!inputManager || !inputManager.IsUIInputEnabled())
        {
            return;
        }


        Rewired.Player player = inputManager.GetRewiredPlayer();

        if (player == null) { return; }

        // glyph
        if (buttonImage)
        {
            buttonImage.sprite = InputGlyphs.GetGlyph(player, "UISubmit");
        }

        bool bWasSelected = player.GetButtonDown("UISubmit");
        if (bWasSelected && pages.Length > currentPageIndex)
        {
            UIMissionCutscenePage page = pages[currentPageIndex];
            if (page)
            {
                // With three pages, the first two presses hide pages 0 and 1 and cue the event.
                // The third sets the index to 3, starts the fade, cues once and releases the
                // event. The last page is never hidden here and stays up under the fade.
                ++currentPageIndex;

                if (pages.Length <= currentPageIndex)
                {
                    if (alphaFader && !alphaFader.IsRunning())
                    {
                        alphaFader.SetAlphaFadeState(UIImageAlphaFade.UIImageAlphaFadeState.ToFullAlpha);
                    }

                    // The event is released after its cue, so the cue further down is skipped because
                    // the handle has been cleared.
                    if (eventInstance.isValid())
                    {
                        eventInstance.triggerCue();
                        eventInstance.release();
                        eventInstance.clearHandle();
                    }
                }
                else
                {
                    // go to next
                    page.Hide();
                }

                if (eventInstance.isValid())
                {
                    eventInstance.triggerCue();
                }
            }
        }
    }

    public override void Show()
    {
        base.Show();

        currentPageIndex = 0;

        // event
        if (!eventInstance.isValid())
        {
            eventInstance = RuntimeManager.CreateInstance(soundEvent);
            eventInstance.start();
        }

        if (alphaFader)
        {
            alphaFader.SetAlphaFadeState(UIImageAlphaFade.UIImageAlphaFadeState.ToNoAlpha);
        }

        for (int i = 0; i < pages.Length; ++i)
        {
            pages[i].gameObject.SetActive(true);
        }
    }

    public override void Hide()
    {
        base.Hide();

        // event
        if (eventInstance.isValid())
        {
            // ALLOWFADEOUT lets the sound fade instead of cutting off; release frees the instance
            // once it stops.
            eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            eventInstance.release();
            eventInstance.clearHandle();
        }
    }

    void OnDestroy()
    {
        if (eventInstance.isValid())
        {
            // Stops at once, with no fade, since the component is going away.
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }
}
