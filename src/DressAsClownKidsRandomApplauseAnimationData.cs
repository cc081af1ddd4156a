/// <summary>
/// Pairs an animator with a state name; Play cross-fades to that state over 0.1 seconds and does
/// nothing when there is no animator.
/// </summary>
[System.Serializable]
public class DressAsClownKidsRandomApplauseAnimationData
{
  [UnityEngine.SerializeField]
  private UnityEngine.Animator animator;
  [UnityEngine.SerializeField]
  private string stateName;

  public void Play()
  {
    if (!(this.animator != null))
      return;
    this.animator.CrossFade(this.stateName, 0.1f);
  }
}
