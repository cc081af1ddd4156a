/// <summary>
/// Serializable bundle whose Play runs every talking entry first and then every animation entry, in
/// array order.
/// </summary>
[System.Serializable]
public class DressAsClownKidsRandomApplauseData
{
  [UnityEngine.SerializeField]
  private DressAsClownKidsRandomTalkingData[] talkingDatas;
  [UnityEngine.SerializeField]
  private DressAsClownKidsRandomApplauseAnimationData[] animationDatas;

  public void Play()
  {
    foreach (DressAsClownKidsRandomTalkingData talkingData in this.talkingDatas)
      talkingData.Play();
    foreach (DressAsClownKidsRandomApplauseAnimationData animationData in this.animationDatas)
      animationData.Play();
  }
}
