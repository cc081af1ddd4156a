/*
 * Queues counter prompts and displays them one at a time, driving an Animator through a tMoving
 * trigger and a bShow flag and playing optional in and out sounds from each prompt's display data.
 * Prompt adds to the queue and shows the new entry at once only when nothing else is pending and
 * the element is not showing. The OnShow animation event then schedules a hide: immediately if the
 * next queued prompt uses the same display data, otherwise after ShowFor seconds. ForceHide shows
 * the next queued prompt instead of hiding while any remain. Lock handles defer the hide that
 * OnShow would request until the last handle is released.
 */
using System.Collections.Generic;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedGameplayCounter : UIPlayerBasedElement
{
    /// <summary>
    /// Delay in seconds passed to the base Hide overload from OnShow.
    /// </summary>
    private const float ShowFor = 4f;

    [SerializeField] private TextMeshProUGUI numberText;
    [SerializeField] private TextMeshProUGUI outofText;
    [SerializeField] private TextMeshProUGUI middleText;
    [SerializeField] private Image counterImage;
    private Animator animator;
    /// <summary>
    /// Set when OnShow runs while a lock is held, so that Unlock knows a hide was skipped and must
    /// be issued once the last handle is gone.
    /// </summary>
    private bool bPendingHide;

    /// <summary>
    /// Display data of the counter currently on screen; Prompt and OnShow compare incoming prompts
    /// against it with == to detect a repeat of the same counter.
    /// </summary>
    private GameplayCounterPromptDisplayData currentDisplayData;
    /// <summary>
    /// Pending prompts in arrival order; only ShowNextCounter removes them.
    /// </summary>
    private Queue<GameplayCounterPrompt> counterPromptsQueue = new Queue<GameplayCounterPrompt>();
    /// <summary>
    /// Duplicates and null are accepted here, and each Unlock removes a single matching entry, so
    /// every Lock call needs its own Unlock.
    /// </summary>
    private List<object> lockHandles = new List<object>();

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
        // Keeps the controller's state and parameters while the object is disabled, so a
        // re-enabled counter does not restart from the default state.
        animator.keepAnimatorControllerStateOnDisable = true;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }

    public void Prompt(GameplayCounterPromptDisplayData displayData, int current)
    {
        // -1 is the marker for "no total", which makes ShowNextCounter show a single number in
        // middleText.
        Prompt(displayData, current, -1);
    }

    public void Prompt(GameplayCounterPromptDisplayData displayData, int current, int outof)
    {
        GameplayCounterPrompt prompt = new GameplayCounterPrompt();
        prompt.displayData = displayData;
        prompt.current = current;
        prompt.outof = outof;

        counterPromptsQueue.Enqueue(prompt);

        // A count of 1 means the new prompt is the only one pending, so nothing queued earlier is
        // skipped.
        if (counterPromptsQueue.Count == 1 && !IsShowing())
        {
            ShowNextCounter();
        }

        else if (displayData == currentDisplayData && counterPromptsQueue.Count == 1)
        {
            // Here the counter is already showing the same display data and nothing else waits, so
            // the out animation starts now rather than after OnShow's delay.
            Hide();
        }
    }

    public override void Show()
    {
        base.Show();

        // The in sound plays only when display data is set and its inSound path is non-empty.
        if (currentDisplayData != null)
        {
            if (!string.IsNullOrEmpty(currentDisplayData.inSound))
            {
                RuntimeManager.PlayOneShot(currentDisplayData.inSound, Vector3.zero);
            }
        }

        if (animator)
        {
            animator.SetTrigger("tMoving");
            animator.SetBool("bShow", true);
        }
    }

    public override void Hide()
    {
        // The out sound is skipped while the object is inactive in the hierarchy, but the animator
        // parameters below are still set.
        if (gameObject.activeInHierarchy)
        {
            if (currentDisplayData != null)
            {
                if (!string.IsNullOrEmpty(currentDisplayData.outSound))
                {
                    RuntimeManager.PlayOneShot(currentDisplayData.outSound, Vector3.zero);
                }
            }
        }

        if (animator)
        {
            animator.SetTrigger("tMoving");
            animator.SetBool("bShow", false);
        }
    }

    //Display the next counter or if there is no next counter display force hide.
    public override void ForceHide()
    {
        if (counterPromptsQueue.Count > 0)
        {
            ShowNextCounter();
        }
        else
        {
            base.ForceHide();
        }
    }

    //When animation show is finished(animation event).
    public void OnShow()
    {
        //Lock
        if (lockHandles.Count > 0)
        {
            // No hide is scheduled here; Unlock issues it once the last handle is removed.
            bPendingHide = true;
            return;
        }

        //If we get a prompt for the same counter before this one has hid, we want it to hide instantly and play the in animation again.
        if (counterPromptsQueue.Count > 0)
        {
            // Peek leaves the prompt queued.
            if (counterPromptsQueue.Peek().displayData == currentDisplayData)
            {
                Hide();
            }
            else
            {
                //Show next counter in 4 seconds.
                Hide(ShowFor);
            }
        }
        //Else wait 4 seconds and hide.
        else
        {
            Hide(ShowFor);
        }
    }

    //Display the next counter.
    private void ShowNextCounter()
    {
        if (counterPromptsQueue.Count == 0)
            return;

        GameplayCounterPrompt counterPrompt = counterPromptsQueue.Dequeue();
        GameplayCounterPromptDisplayData displayData = counterPrompt.displayData;

        currentDisplayData = displayData;

        if (counterImage)
        {
            counterImage.sprite = displayData.sprite;
        }

        // Example: Prompt(data, 3, 5) shows "3" in numberText and "5" in outofText; Prompt(data,
        // 3) hides both and shows "3" in middleText.
        if (counterPrompt.outof != -1)
        {
            if (middleText)
            {
                middleText.gameObject.SetActive(false);
            }

            if (numberText)
            {
                numberText.gameObject.SetActive(true);
                numberText.text = counterPrompt.current.ToString();
            }

            if (outofText)
            {
                outofText.gameObject.SetActive(true);
                outofText.text = counterPrompt.outof.ToString();
            }
        }
        else
        {
            if (numberText)
            {
                numberText.gameObject.SetActive(false);
            }

            if (outofText)
            {
                outofText.gameObject.SetActive(false);
            }

            if (middleText)
            {
                middleText.gameObject.SetActive(true);
                middleText.text = counterPrompt.current.ToString();
            }
        }

        // Called after the texts and currentDisplayData are updated, so the in sound comes from
        // the new prompt's data.
        Show();
    }

    public void Lock(object handle)
    {
        lockHandles.Add(handle);
    }

    public void Unlock(object handle)
    {
        // Remove returns false for a handle that was never added, so an unknown handle changes
        // nothing.
        if (lockHandles.Remove(handle))
        {
            if (lockHandles.Count <= 0 && bPendingHide)
            {
                Hide();
                bPendingHide = false;
            }
        }
    }
}
