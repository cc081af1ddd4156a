/*
 * Dialog box with a typewriter effect, driven by the Rewired submit action. ShowMissionDialog
 * resets the state, restarts the voice sound and starts with zero visible characters. Update
 * reveals one character per TypingSpeed interval and plays a writing sound with each one. A submit
 * press first reveals all the text; a second press sets a flag that callers poll through
 * HasNextRequested. Show turns gameplay input off, and Hide turns it back on and stops the voice
 * sound.
 */
using FMODUnity;
using Rewired;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedMissionDialog : UIPlayerBasedElement
{
    private const string PromptAction = "UISubmit";

    private const string PromptTextConst = "Press <action=UISubmit> to continue";

    private const float TypingSpeed = 0.03f;

    [SerializeField]
    private TextMeshProUGUI dialogText;


    [SerializeField]
    private TextMeshProUGUI promptText;

    [SerializeField]
    private Image wobblySpriteImage;

    [SerializeField]
    [EventRef]
    private string dialogueAppears = "event:/UI/UI_DialogueBox_Appears";

    [SerializeField]
    [EventRef]
    private string dialogueTextWriting = "event:/UI/UI_DialogueBox_TextWriting";

    private string text;


    /// <summary>
    /// Action id resolved once in Awake from PromptAction and used in Update for the button check.
    /// </summary>
    private int promptActionid;
    private bool bNextRequested;
    private bool bFinishedTyping;

    private float typeTime;

    private bool bShowPromptText;
    /// <summary>
    /// Time of the last ShowMissionDialog; for the first 0.1 seconds after it, Update skips both
    /// input and typing.
    /// </summary>
    private float time;

    private FMOD.Studio.EventInstance soundInstance;

    protected override void Awake()
    {
        base.Awake();
        promptActionid = ReInput.mapping.GetActionId(PromptAction);
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    public void ShowMissionDialog(MissionDialogData data, bool bShowPromptText = true)
    {
        text = data.text;
        bNextRequested = false;
        bFinishedTyping = false;
        this.bShowPromptText = bShowPromptText;

        // Stops and releases any voice from an earlier dialog; clearHandle makes isValid false
        // until a new instance is created.
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
            soundInstance.clearHandle();
        }

        if (!string.IsNullOrEmpty(data.sound))
        {
            soundInstance = RuntimeManager.CreateInstance(data.sound);
            soundInstance.start();
        }

        // Typing starts from zero visible characters, timed from this moment.
        typeTime = Time.time;
        dialogText.maxVisibleCharacters = 0;

        if (wobblySpriteImage)
        {
            if (data.wobblySprite)
            {
                wobblySpriteImage.sprite = data.wobblySprite;
                wobblySpriteImage.enabled = true;
            }
            else
            {
                wobblySpriteImage.enabled = false;
            }
        }

        time = Time.time;

        UpdateText();
        Show();
    }

    public void HideMissionDialog(float delay = 0f)
    {
        // A zero delay uses the immediate Hide override, which restores input and stops sound; any
        // other delay goes to the base delayed overload.
        if (delay == 0)
        {
            Hide();
            return;
        }
        Hide(delay);
    }

    public override void Show()
    {
        base.Show();
        RuntimeManager.PlayOneShot(this.dialogueAppears);
        SetGameplayInputEnabled(false);
    }

    public override void Hide()
    {
        base.Hide();
        SetGameplayInputEnabled(true);
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
            soundInstance.clearHandle();
        }
    }

    /// <summary>
    /// Reformats both texts with the current player's glyphs whenever the last active controller
    /// changes.
    /// </summary>
    protected override void OnLastActiveControllerChanged(Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);
        UpdateText();
    }

    private void UpdateText()
    {
        if (dialogText && text != null)
        {
            TMP_SpriteAsset spriteAsset = null;
            string formattedText = InputGlyphs.ReplaceActionTextWithGlypths(text, GetRewiredPlayer(), out spriteAsset);
            // Turns literal backslash-n sequences in the data text into real line breaks.
            formattedText = formattedText.Replace("\\n", "\n");
            // The sprite asset is replaced only when formatting returns one, so the previous asset
            // stays otherwise.
            if (spriteAsset)
            {
                dialogText.spriteAsset = spriteAsset;
            }
            dialogText.text = formattedText;
        }

        if (promptText)
        {
            TMP_SpriteAsset spriteAsset = null;
            string formattedText = InputGlyphs.ReplaceActionTextWithGlypths(PromptTextConst, GetRewiredPlayer(), out spriteAsset);
            if (spriteAsset)
            {
                promptText.spriteAsset = spriteAsset;
            }
            promptText.text = formattedText;
            promptText.enabled = bShowPromptText;
        }
    }

    private void Update()
    {
        if ((Time.time - time) <= 0.1f)
        {
            return;
        }

        Player player = GetRewiredPlayer();

        // A null Rewired player counts as no press.
        bool bButtonPress = player != null && player.GetButtonDown(promptActionid);
        if (bButtonPress)
        {
            if (bFinishedTyping)
            {
                bNextRequested = true;
            }
            else
            {
                // The first press reveals all characters at once, so only a later press can
                // request the next line.
                bFinishedTyping = true;
                if (dialogText && text != null)
                {
                    dialogText.maxVisibleCharacters = dialogText.textInfo.characterCount;
                }
            }
        }

        if (!bFinishedTyping)
        {
            if (text != null && dialogText)
            {
                // At most one character appears per frame. For example, at 60 fps a frame lasts
                // about 0.017 s, so a character appears every second frame, and 40 characters take
                // about 1.3 s.
                if (dialogText.maxVisibleCharacters != dialogText.textInfo.characterCount)
                {
                    if ((Time.time - typeTime) >= TypingSpeed)
                    {
                        typeTime = Time.time;
                        dialogText.maxVisibleCharacters++;

                        RuntimeManager.PlayOneShot(this.dialogueTextWriting);
                    }
                }
                else
                {
                    bFinishedTyping = true;
                }
            }
        }
    }

    /// <summary>
    /// Stays true after the second press until the next ShowMissionDialog resets it.
    /// </summary>
    public bool HasNextRequested()
    {
        return bNextRequested;
    }
}
