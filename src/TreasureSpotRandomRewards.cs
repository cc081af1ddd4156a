/*
 * On Start, replaces the sibling TreasureSpot's rewards with a random draw from randomRewards.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(TreasureSpot))]
[DisallowMultipleComponent]
public class TreasureSpotRandomRewards : MonoBehaviour
{
    [SerializeField]
    private TreasureDugReward[] randomRewards;

    [SerializeField]
    private int randomCountMax = 1;

    private void Start()
    {
        if(randomRewards == null || randomRewards.Length <= 0)
        {
            return;
        }

        // The integer Random.Range excludes its upper bound, so with randomCountMax 3 the count is
        // 1, 2 or 3.
        int randomNumber = UnityEngine.Random.Range(1, randomCountMax + 1);

        List<TreasureDugReward> rewards = new List<TreasureDugReward>(randomNumber);
        for(int i = 0; i < randomNumber; i++)
        {
            // Drawn with replacement, so repeats are possible; null picks are dropped and make the
            // result smaller.
            TreasureDugReward randomReward = randomRewards[UnityEngine.Random.Range(0, randomRewards.Length)];
            if(randomReward == null)
            {
                continue;
            }
            rewards.Add(randomReward);
        }

        // If every pick was null, the spot keeps its existing rewards.
        if(rewards.Count > 0)
        {
            TreasureSpot treasureSpot = GetComponent<TreasureSpot>();
            if(treasureSpot)
            {
                treasureSpot.SetRewards(rewards.ToArray());
            }
        }
    }
}
