/// <summary>
/// Counts balloons spawned by the inflator while a local player stands in the trigger. Once that
/// count reaches requiredBloonsCount and the mission is active, it applies the mission variable.
/// Every spawn, inside or not, also asks the kids to applaud. Start subscribes to the inflator's
/// spawn event.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
public class DressAsClownBloonInflator : UnityEngine.MonoBehaviour
{
  [UnityEngine.SerializeField]
  private WobblyPlayerCharacterTrigger characterTrigger;
  [UnityEngine.SerializeField]
  private BloonInflator bloonInflator;
  [UnityEngine.SerializeField]
  private int requiredBloonsCount = 1;
  [UnityEngine.SerializeField]
  private MissionCommonVarSetter missionCommonSetter;
  [UnityEngine.SerializeField]
  private DressAsClownKidsRandomTalking kidsRandomTalking;
  /// <summary>
  /// Counts only spawns made while a local player is inside; it is never reset.
  /// </summary>
  private byte localBloonCount;

  private void Start() => this.bloonInflator.onBloonSpawned += new System.Action<BloonInflatorBloon>(this.OnBloonSpawned);

  private void OnBloonSpawned(BloonInflatorBloon bloon)
  {
    if (this.characterTrigger && this.characterTrigger.ContainsLocalPlayers())
    {
      ++this.localBloonCount;
      // With requiredBloonsCount 3, the third spawn made while inside applies the variable,
      // provided the mission is active at that moment.
      if (this.localBloonCount >= this.requiredBloonsCount && this.missionCommonSetter.IsMissionActive())
        this.missionCommonSetter.Apply(true);
    }
    if (!this.kidsRandomTalking)
      return;
    this.kidsRandomTalking.ServerPlayApplause();
  }
}
