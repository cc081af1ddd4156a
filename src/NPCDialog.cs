using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

/// <summary>
/// NPC Dialog class
/// </summary>
[DisallowMultipleComponent]
public class NPCDialog : MonoBehaviour
{
    /// <summary>
    /// The scale lerps toward its target at this rate per second of deltaTime. At 60 fps each frame
    /// closes about a sixth of the remaining gap (10/60).
    /// </summary>
    private const float Animate_Show_Speed = 10f;
    private const float Animate_Hide_Speed = 10f;
    /// <summary>
    /// Counted from the moment the show animation settles, not from when the line was queued.
    /// </summary>
    private const float TextReadTime = 3f;          // How long should it allow the player to read the text
    private const float CameraDistance = 30f;

    public delegate void NPCDialogNextLine(NPCDialogLineData nextDialogLine);
    public NPCDialogNextLine onNextLine;

    public System.Action onDialogFinished;
    public System.Action<NPCDialogLineData, NPCDialogType> onShowBubble;

    [SerializeField] private TextMeshProUGUI bubbleText;
    [SerializeField] private Transform speechBubbleTransform;
    [SerializeField] private Image speechBubbleImage;
    [SerializeField] private Sprite normalSpeechBubble;
    [SerializeField] private Sprite angrySpeechBubble;

    private Canvas canvas;
    private int localPlayerid;

    private bool bShow;
    private bool bMoving;

    /// <summary>
    /// True means no dialog sequence is active. It starts true so NextDialogLine, called from
    /// Update, returns early until PlayDialog clears it.
    /// </summary>
    private bool bFinDialog = true;
    private bool bPaused;

    // Dialog that gets played after the current dialog has finished
    private List<NPCDialogLineData> normalDialog = new List<NPCDialogLineData>();

    // Dialog that gets played immediately after a NextLine is called
    private List<NPCDialogLineData> interruptDialog = new List<NPCDialogLineData>();

    // Dialog type that is currently playing
    private NPCDialogType currentPlayingDialogType = NPCDialogType.None;

    // Current dialog line being played
    private NPCDialogLineData? currentDialogData = null;

    private float finishedAnimationTime;
    private bool bInitalized;

    private void Awake()
    {
        Initalize();
    }

    private void Initalize()
    {
        // Guarded because both Awake and AssignPlayerID call this, in either order.
        if (bInitalized) return;
        bInitalized = true;

        canvas = GetComponentInChildren<Canvas>();
        // The canvas stays off until OnCameraPreCull finds a matching camera within range.
        canvas.enabled = false;
        HideBubble();

        if (speechBubbleTransform)
        {
            speechBubbleTransform.localScale = Vector3.zero;
        }
    }

    private void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            // We need to use the precull because the current rendering camera is different depending if you're making
            // a custom render texture or if you're displaying a camera's view
            GameplayCameraManager.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
        }
    }

    private void OnDisable()
    {
        if (GameplayCameraManager.InstanceExists)
        {
            GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }
    }

    /// <summary>
    /// Assigns a player id to this dialog system. This will position the dialog UI to that player camera only
    /// </summary>
    /// <param name="localPlayerid"></param>
    public void AssignPlayerID(int localPlayerid)
    {
        Initalize();

        this.localPlayerid = localPlayerid;
        if (canvas)
        {
            // Local id 0 maps to layer "Player1". OnCameraPreCull compares this layer with the
            // camera's layer, so the bubble only follows that player's camera.
            canvas.gameObject.layer = LayerMask.NameToLayer("Player" + (localPlayerid + 1).ToString());
        }
    }

    // Update is called once per frame
    private void Update()
    {
        // Update the speech bubble show animation
        AnimateBubble();

        // Determine if we should go onto the next line
        if (((Time.time - finishedAnimationTime) >= TextReadTime || (!bShow && !bMoving)) && !bMoving)
        {
            // Move onto the next line
            if (bShow)
            {
                // A visible line is hidden first. The next line is picked once the hide animation
                // settles.
                HideBubble();
            }
            else if (!bPaused)
            {
                // Pausing only stops the next line from starting; a line already visible still
                // hides after its read time.
                NextDialogLine();
            }
        }
    }

    private void AnimateBubble()
    {
        if (!speechBubbleTransform || !bMoving) return;

        Vector3 lScale = speechBubbleTransform.localScale;
        if (bShow)
        {
            lScale = Vector3.Lerp(lScale, Vector3.one, Time.deltaTime * Animate_Show_Speed);
            // Stop within 0.01 of the target, because lerping alone only approaches it.
            bMoving = Vector3.Distance(lScale, Vector3.one) >= 0.01f;
        }
        else
        {
            lScale = Vector3.Lerp(lScale, Vector3.zero, Time.deltaTime * Animate_Hide_Speed);
            bMoving = Vector3.Distance(lScale, Vector3.zero) >= 0.01f;
        }

        if (!bMoving)
        {
            if (!bShow && speechBubbleImage)
            {
                speechBubbleImage.enabled = false;
            }
            // Records the finish time for both show and hide; TextReadTime counts from here.
            OnBubbleAnimationFinished();
        }

        speechBubbleTransform.localScale = lScale;
    }

    /// <summary>
    /// Called when the bubble animation has finished
    /// </summary>
    private void OnBubbleAnimationFinished()
    {
        finishedAnimationTime = Time.time;
    }

    private void NextDialogLine()
    {
        if (normalDialog == null || bFinDialog) return;

        bFinDialog = true;
        // The dialog is finished only when both queues are empty.
        bFinDialog &= interruptDialog.Count == 0;
        bFinDialog &= normalDialog.Count == 0;

        // If no more dialog lines, call the on finished callback
        if (bFinDialog)
        {
            OnDialogFinished();
            return;
        }

        NPCDialogLineData lineData = default;
        NPCDialogType dialogType = NPCDialogType.None;
        // Interrupt lines always take priority over queued normal lines.
        if (interruptDialog.Count > 0)
        {
            lineData = interruptDialog[0];
            dialogType = NPCDialogType.Interrupt;
            interruptDialog.RemoveAt(0);
        }
        else
        {
            lineData = normalDialog[0];
            dialogType = NPCDialogType.Normal;
            normalDialog.RemoveAt(0);
        }
        // onNextLine fires before the bubble is shown for that line.
        onNextLine?.Invoke(lineData);
        ShowBubble(lineData, dialogType);
    }

    private void OnDialogFinished()
    {
        currentDialogData = null;
        currentPlayingDialogType = NPCDialogType.None;
        bFinDialog = true;
        onDialogFinished?.Invoke();
    }

    /// <summary>
    /// Plays a dialog
    /// </summary>
    /// <param name="dialog">The dialog</param>
    /// <param name="dialogType">The type of dialog to play, this will dictate the order of the dialog lines</param>
    public void PlayDialog(NPCDialogType dialogType = NPCDialogType.Normal, bool bClearPrevious = true, params NPCDialogLineData[] dialog)
    {
        PlayDialog(dialog, dialogType, bClearPrevious);
    }

    /// <summary>
    /// Plays a dialog
    /// </summary>
    /// <param name="dialog">The dialog</param>
    /// <param name="dialogType">The type of dialog to play, this will dictate the order of the dialog lines</param>
    public void PlayDialog(IList<NPCDialogLineData> dialog, NPCDialogType dialogType = NPCDialogType.Normal, bool bClearPrevious = true)
    {
        // Types other than Normal and Interrupt add nothing to either queue, but still go through
        // the requeue and restart steps below.
        List<NPCDialogLineData> dialogLines = null;
        switch (dialogType)
        {
            case NPCDialogType.Normal:
                dialogLines = normalDialog;
                break;
            case NPCDialogType.Interrupt:
                dialogLines = interruptDialog;
                break;
        }

        if (dialogLines != null)
        {
            if (bClearPrevious)
            {
                dialogLines.Clear();
            }

            dialogLines.AddRange(dialog);
        }

        // Move current dialog back to the queue
        if (currentPlayingDialogType == NPCDialogType.Normal && dialogType == NPCDialogType.Interrupt && currentDialogData.HasValue)
        {
            // An interrupt arriving during a normal line pushes that line back to the front of the
            // normal queue, so it replays after the interrupts.
            normalDialog.Insert(0, currentDialogData.Value);
        }

        // Interrupt any current dialog
        if (!bFinDialog)
        {
            // While a sequence is running, hiding the bubble is enough. Update then picks the new
            // queue head once the hide settles.
            HideBubble();
            return;
        }

        // Queue new dialog
        bFinDialog = false;
        // The flag is cleared first because NextDialogLine returns early while it is true.
        NextDialogLine();
    }

    /// <summary>
    /// Stops any current dialog
    /// </summary>
    public void StopDialog()
    {
        // Queued lines are kept. A later PlayDialog with bClearPrevious false plays them along
        // with the new lines.
        bFinDialog = true;
        HideBubble();
    }

    public void PauseDialog()
    {
        bPaused = true;
    }

    public void ResumeDialog()
    {
        bPaused = false;
    }

    /// <summary>
    /// Shows a speech bubble with the line
    /// </summary>
    /// <param name="line"></param>
    private void ShowBubble(NPCDialogLineData line, NPCDialogType dialogType)
    {
        currentDialogData = line;
        currentPlayingDialogType = dialogType;
        bShow = true;
        bMoving = true;
        if (bubbleText)
        {
            bubbleText.text = line.text;
        }
        if (speechBubbleImage)
        {
            if (line.lineType == NPCDialogLineType.Angry)
            {
                speechBubbleImage.sprite = angrySpeechBubble;
            }
            else
            {
                speechBubbleImage.sprite = normalSpeechBubble;
            }
        }

        if (speechBubbleImage)
        {
            speechBubbleImage.enabled = true;
        }

        onShowBubble?.Invoke(line, dialogType);
    }

    /// <summary>
    /// Starts hiding the speech bubble
    /// </summary>
    private void HideBubble()
    {
        // Clearing this means a later interrupt will not requeue a line that is already being
        // hidden.
        currentDialogData = null;
        bShow = false;
        bMoving = true;
    }

    /// <summary>
    /// Returns true if the dialog system is playing dialogs
    /// </summary>
    /// <returns></returns>
    public bool IsDialogPlaying()
    {
        return !bFinDialog;
    }

    /// <summary>
    /// Returns true if the dialog system's canvas is enabled
    /// </summary>
    /// <returns></returns>
    public bool IsCanvasEnabled()
    {
        return canvas.enabled;
    }

    /// <summary>
    /// Gets the dialog type of the current playing dialog
    /// </summary>
    /// <returns></returns>
    public NPCDialogType GetCurrentDialogType()
    {
        return currentPlayingDialogType;
    }

    /// <summary>
    /// Returns true if there's an interrupt dialog in the queue
    /// </summary>
    /// <returns></returns>
    public bool HasInterruptDialog()
    {
        return interruptDialog.Count > 0;
    }

    /// <summary>
    /// Returns true if there's a normal dialog in the queue
    /// </summary>
    /// <returns></returns>
    public bool HasNormalDialog()
    {
        return normalDialog.Count > 0;
    }

    /// <summary>
    /// Hides the dialog text when it's not visible on the players camera
    /// </summary>
    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        // Every gameplay camera pre-culls separately; only the camera on this canvas's layer may
        // toggle it.
        if (canvas.gameObject.layer != gameplayCamera.gameObject.layer) return;

        if (IsDialogPlaying())
        {
            if ((Vector3.Distance(gameplayCamera.transform.position, transform.position) < CameraDistance))
            {
                canvas.enabled = true;
                // The canvas turns to face this player's camera before each render.
                transform.LookAt(gameplayCamera.transform);
            }
            else
            {
                canvas.enabled = false;
            }
        }
        else
        {
            canvas.enabled = false;
        }
    }
}
