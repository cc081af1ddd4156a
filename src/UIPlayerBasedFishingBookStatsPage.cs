/// <summary>
/// Fills a fishing stats page once, in Awake. It reads the found count, the number of fish types
/// and the total caught from the first active fishing mission, and shows them as "found / types"
/// (for example "4 / 12") and a plain total. With no active mission, all three show 0. The values
/// are not refreshed after Awake.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
public class UIPlayerBasedFishingBookStatsPage : UnityEngine.MonoBehaviour
{
    [UnityEngine.SerializeField]
    private TMPro.TextMeshProUGUI fishFoundCountText;
    [UnityEngine.SerializeField]
    private TMPro.TextMeshProUGUI totalFishCaughtText;
    private void Awake()
    {
        WorldMissionFishing worldMissionFishing = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionFishing>();
        int fishFoundCount = 0;
        int numberOfFishTypes = 0;
        int totalFishCaught = 0;
        if (worldMissionFishing)
        {
            worldMissionFishing.GetFishStats(out fishFoundCount, out numberOfFishTypes, out totalFishCaught);
        }
        if (this.fishFoundCountText)
        {
            this.fishFoundCountText.text = fishFoundCount.ToString() + " / " + numberOfFishTypes.ToString();
        }
        if (this.totalFishCaughtText)
        {
            this.totalFishCaughtText.text = totalFishCaught.ToString();
        }
    }
}
