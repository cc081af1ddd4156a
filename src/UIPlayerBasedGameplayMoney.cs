/*
 * Shows the player's money, fed by the employment component's onLocalMoneyChanged event. A change
 * with a nonzero amount is queued as an (amount, new total) pair; Update hands one pair at a time
 * to the moneyAdd element once the current animation has finished and moneyAdd is free, and
 * moneyAdd's callback writes the total. A zero amount writes the total at once. With the queue
 * empty and no lock handles, the element hides TimeTillHide seconds after the last show or queued
 * change. After a force hide it shows again if changes are still queued.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedGameplayMoney : UIPlayerBasedElement
{
    private const float TimeTillHide = 3f;

    [SerializeField] private TextMeshProUGUI moneyText;
    [SerializeField] private UIPlayerBasedGameplayMoneyAdd moneyAdd;

    private Animator animator;
    /// <summary>
    /// Time of the last show or queue activity; Update measures the hide delay from it.
    /// </summary>
    private float time;

    /// <summary>
    /// Key is the change amount, Value the money total after that change.
    /// </summary>
    private Queue<KeyValuePair<int, int>> moneyQueue = new Queue<KeyValuePair<int, int>>();
    private List<object> lockHandles = new List<object>();

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
        if (animator)
        {
            animator.keepAnimatorControllerStateOnDisable = true;
        }

        moneyAdd?.ForceHide();

        onForceHide += () =>
        {
            //If we have money to display we show again after force hiding.
            if (moneyQueue.Count > 0)
            {
                Show();
            }
        };
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (animator)
        {
            animator.SetTrigger("tShow");
        }
    }

    //Assign Playercontroller and listen to its money changes.
    public override void AssignPlayerController(PlayerController playerController)
    {
        base.AssignPlayerController(playerController);

        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment)
        {
            playerControllerEmployment.onLocalMoneyChanged += OnLocalMoneyChanged;
        }
    }

    //Called On Money Change from the Player Controller Employment.
    private void OnLocalMoneyChanged(int amount, int money)
    {
        if (!IsShowing())
        {
            Show();
        }

        // A zero change updates the total directly, without the moneyAdd animation, though the
        // element is still shown.
        if (amount == 0)
        {
            MoneyChanged(money);
            return;
        }

        moneyQueue.Enqueue(new KeyValuePair<int, int>(amount, money));
    }

    private void MoneyChanged(int money)
    {
        if (moneyText)
        {
            moneyText.text = money.ToString();
        }
    }

    //Lock the UI and keep displaying it.
    public void Lock(object handle)
    {
        // Null handles are ignored, so they can neither lock nor unlock.
        if (handle == null)
            return;

        lockHandles.Add(handle);
    }

    //Unlock the UI so we can hide again.
    public void Unlock(object handle)
    {
        if (handle == null)
            return;

        lockHandles.Remove(handle);
    }

    public override void Show()
    {
        // Reset even when already showing, so each Show call restarts the TimeTillHide countdown.
        time = Time.time;

        if (IsShowing())
            return;

        base.Show();

        if (animator)
        {
            animator.SetTrigger("tShow");
        }
    }

    public override void Hide()
    {
        // The tHide trigger is only set while showing, so hiding an already hidden element does
        // nothing.
        if (IsShowing() && animator)
        {
            animator.SetTrigger("tHide");
        }
    }

    private void Update()
    {
        if (moneyQueue.Count > 0)
        {
            // Keeps the timer current while changes are pending, so the hide countdown starts only
            // after the queue is empty.
            time = Time.time;

            if (!IsPlayingAnimation())
            {
                if (moneyAdd && !moneyAdd.IsShowing())
                {
                    KeyValuePair<int, int> amountMoney = moneyQueue.Dequeue();
                    // moneyText changes only when moneyAdd invokes this callback. Example: a +50
                    // change to 150 shows the +50 first and then writes "150".
                    moneyAdd.Show(amountMoney.Key, () => { MoneyChanged(amountMoney.Value); });
                }
            }
        }
        else if (lockHandles.Count == 0)
        {
            //Once 3 (TimeTillHide) seconds pass since the last money change this UI will hide again.
            if (Time.time - time >= TimeTillHide)
            {
                // Reset so that if an animation is still playing, the next hide attempt waits
                // another full TimeTillHide.
                time = Time.time;

                if (!IsPlayingAnimation())
                {
                    Hide();
                }
            }
        }
    }

    //Returns true if the animation isn't finished.
    public bool IsPlayingAnimation()
    {
        if (animator)
        {
            // Compares normalized time of layer 0 against 1; a value below 1 means the current
            // state has not completed one full cycle.
            return animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1;
        }

        // Without an Animator this reports true, so Update then neither dequeues changes nor
        // hides.
        return true;
    }
}
