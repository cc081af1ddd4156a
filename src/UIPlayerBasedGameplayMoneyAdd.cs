/// <summary>
/// Popup for a money change. Show(amount, callback) plays the add or remove sound depending on the
/// sign, writes the amount with a leading "+" when it is not negative, and fires the animator's
/// "tPlay" trigger. OnFinishedAnimation runs the stored callback and then force-hides the element.
/// </summary>
[UnityEngine.RequireComponent(typeof (UnityEngine.Animator))]
public class UIPlayerBasedGameplayMoneyAdd : UIPlayerBasedElement
{
    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string addMoneySound = "event:/UI/UI_Add_Money_2";
    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string removeMoneySound = "event:/UI/UI_Remove_Money";
    [UnityEngine.SerializeField]
    private TMPro.TextMeshProUGUI moneyAddText;
    private UnityEngine.Animator animator;
    private System.Action onFinished;
    protected override void Awake()
    {
        base.Awake();
        this.animator = this.GetComponent<UnityEngine.Animator>();
        if (!this.animator)
            return;
        // Keeps the animator's state when the object is disabled instead of resetting it.
        this.animator.keepAnimatorControllerStateOnDisable = true;
    }
    protected override void OnDisable()
    {
        base.OnDisable();
        if (!this.animator)
            return;
        this.animator.SetTrigger("tPlay");
    }
    public void Show(int amount, System.Action onFinished)
    {
        // Only the latest callback is kept; calling Show again before the animation finishes
        // replaces the earlier callback.
        this.onFinished = onFinished;
        // Zero counts as a gain: 0 plays the add sound and shows "+0", while -25 plays the remove
        // sound and shows "-25", since ToString already includes the minus sign.
        if (amount >= 0)
        {
            if (!string.IsNullOrEmpty(this.addMoneySound))
                FMODUnity.RuntimeManager.PlayOneShot(this.addMoneySound);
        }
        else if (!string.IsNullOrEmpty(this.removeMoneySound))
            FMODUnity.RuntimeManager.PlayOneShot(this.removeMoneySound);
        if (this.moneyAddText)
        {
            if (amount >= 0)
                this.moneyAddText.text = "+" + amount.ToString();
            else
                this.moneyAddText.text = amount.ToString();
        }
        this.Show();
    }
    public override void Show()
    {
        base.Show();
        if (!this.animator)
            return;
        this.animator.SetTrigger("tPlay");
    }
    public void OnFinishedAnimation()
    {
        this.onFinished?.Invoke();
        this.ForceHide();
    }
}
