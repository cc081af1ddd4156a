/*
 * Keeps a player's miscellaneous saved progress: a list of unlocked present GUIDs, a money total
 * and three ushort counters. After a load, PostLoad replaces a missing list, drops empty GUIDs and
 * clamps negative money to zero. IsValid reports whether any empty GUID is left in the list.
 * Serialize and Deserialize carry only money, so presents and counters are not part of the network
 * message. The counters are read and written through GetWobblyStat and SetWobblyStat, which pick a
 * field by WobblyPlayerStat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class PlayerMiscData : ISaveGame, HawkNetworking.IHawkMessage
{
    public void Default()
    {
    }

    public void PreSave()
    {
    }
    public List<Guid> presentsUnlocked = new List<Guid>();

    public int money;
    /// <summary>
    /// Each counter is a ushort, so it holds 0 to 65535, and SetWobblyStat stores the caller's
    /// value unchanged.
    /// </summary>
    [SerializeField] private ushort stat_snowmanDestroyed;
    [SerializeField] private ushort stat_toxicWasteBarrelsFed;
    [SerializeField] private ushort stat_candycanes;

    public void PostLoad()
    {
        if(presentsUnlocked == null)
        {
            presentsUnlocked = new List<Guid>();
        }

        // Empty GUIDs are removed here because IsValid rejects any list that still contains one.
        presentsUnlocked.RemoveAll(x => Guid.Empty == x);

        if(money < 0)
        {
            money = 0;
        }
    }

    #region Networking
    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        // Reads exactly what Serialize writes, a single Int32, so both sides must change together.
        money = reader.ReadInt32();
    }

    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        writer.Write(money);
    }
    #endregion

    public void UnlockPresent(Guid presentGUID)
    {
        // The Contains check stops duplicates from being added, so the single Remove in
        // LockPresent clears a present added this way.
        if (!presentsUnlocked.Contains(presentGUID))
        {
            presentsUnlocked.Add(presentGUID);
        }
    }

    public void LockPresent(Guid presentGUID)
    {
        presentsUnlocked.Remove(presentGUID);
    }

    public void LockAllPresents()
    {
        presentsUnlocked.Clear();
    }

    public ushort GetWobblyStat(WobblyPlayerStat playerStat)
    {
        switch (playerStat)
        {
            case WobblyPlayerStat.SnowmanDestroyed:
                return stat_snowmanDestroyed;
            case WobblyPlayerStat.ToxicWasteBarrelsFed:
                return stat_toxicWasteBarrelsFed;
            case WobblyPlayerStat.CandyCanes:
                return stat_candycanes;
        }
        // Any enum value without a matching field reads as zero, and SetWobblyStat ignores such
        // values.
        return 0;
    }
    public void SetWobblyStat(WobblyPlayerStat playerStat, ushort stat)
    {
        switch (playerStat)
        {
            case WobblyPlayerStat.SnowmanDestroyed:
                stat_snowmanDestroyed = stat;
                break;
            case WobblyPlayerStat.ToxicWasteBarrelsFed:
                stat_toxicWasteBarrelsFed = stat;
                break;
            case WobblyPlayerStat.CandyCanes:
                stat_candycanes = stat;
                break;
        }
    }

    public bool IsPresentUnlocked(Guid presentGUID)
    {
        return presentsUnlocked.Contains(presentGUID);
    }

    public bool IsValid()
    {
        foreach(Guid presentGUID in presentsUnlocked)
        {
            if(Guid.Empty == presentGUID)
            {
                return false;
            }
        }
        return true;
    }
}
