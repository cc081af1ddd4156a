/*
 * Serialized settings for an ore piece: its type, rewards, money value and a processing flag.
 */
using System;

[Serializable]
public class MineOreData
{
    public MineOreType mineOreType;

    public RewardData[] rewardDatas;

    public int worthMoney = 100;

    public bool bProcessFull = true;
}
