/*
 * PlayerWorldHousesData holds the house GUIDs owned in one scene, named by the scene's name.
 * PlayerHousesData keeps a list of these entries and finds the one for a scene by comparing
 * Scene.name. Adding a house creates a scene's entry on its first house, and removing one drops
 * the entry once its last house is gone, so these calls keep no empty entries. On the network,
 * each entry writes its scene name, a one-byte count and then the GUIDs. PostLoad on the outer
 * class forwards to each entry, which drops empty GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine.SceneManagement;

[Serializable]
public class PlayerWorldHousesData : IHawkMessage, ISaveGame
{
    /// <summary>
    /// Set only by the constructor or by Deserialize. The parameterless constructor leaves it null.
    /// </summary>
    private string sceneName;
    private List<Guid> housesGUID = new List<Guid>();

    public PlayerWorldHousesData()
    {
    }

    public PlayerWorldHousesData(string sceneName)
    {
        this.sceneName = sceneName;
    }

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if (housesGUID == null)
        {
            housesGUID = new List<Guid>();
        }

        housesGUID.RemoveAll(x => x == Guid.Empty);
    }

    #region Networking
    public void Deserialize(HawkNetReader reader)
    {
        // The list is cleared first, so reading into an instance that is reused replaces its
        // houses rather than adding to them.
        housesGUID.Clear();

        sceneName = reader.ReadString();

        // The count is one byte, so it ranges from 0 to 255.
        byte houseCount = reader.ReadByte();
        for (byte i = 0; i < houseCount; i++)
        {
            housesGUID.Add(reader.ReadGUID());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(sceneName);

        // For example, with 300 houses (byte)300 is 44, so 44 GUIDs are written, and the reader
        // reads the same 44.
        byte houseCount = (byte)housesGUID.Count;
        writer.Write(houseCount);

        for (byte i = 0; i < houseCount; i++)
        {
            writer.Write(housesGUID[i]);
        }
    }
    #endregion

    public bool AddHouse(Guid houseGUID)
    {
        // Returns false and changes nothing if the GUID is already present.
        if (!housesGUID.Contains(houseGUID))
        {
            this.housesGUID.Add(houseGUID);
            return true;
        }
        return false;
    }

    public bool RemoveHouse(Guid houseGUID)
    {
        return this.housesGUID.Remove(houseGUID);
    }

    public bool ContainsHouse(Guid houseGUID)
    {
        return this.housesGUID.Contains(houseGUID);
    }

    public int GetHousesCount()
    {
        return housesGUID.Count;
    }

    public List<Guid> GetHousesGUID()
    {
        // Returns the live list, not a copy.
        return housesGUID;
    }

    public string GetSceneName()
    {
        return sceneName;
    }

    public bool IsValid()
    {
        foreach (Guid houseGUID in this.housesGUID)
        {
            if (houseGUID == Guid.Empty)
            {
                return false;
            }
        }
        return true;
    }
}

[Serializable]
public class PlayerHousesData : IHawkMessage, ISaveGame
{
    public HawkMessageList<PlayerWorldHousesData> worldHouses = new HawkMessageList<PlayerWorldHousesData>();

    public PlayerHousesData()
    {
    }

    #region Networking
    public void Deserialize(HawkNetReader reader)
    {
        worldHouses.Deserialize(reader);
    }

    public void Serialize(HawkNetWriter writer)
    {
        worldHouses.Serialize(writer);
    }
    #endregion

    public bool AddHouse(Scene scene, Guid houseGUID)
    {
        // Recreates the list if it is null, for example after deserialization, before Find is used
        // on it.
        if (worldHouses == null)
        {
            worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }

        bool result = false;

        // Entries are matched by scene name only, and Find returns the first match.
        PlayerWorldHousesData worldHouse = worldHouses.Find(x => x.GetSceneName() == scene.name);
        if (worldHouse != null)
        {
            result = worldHouse.AddHouse(houseGUID);
        }
        else
        {
            // A new entry is created only when the scene has none. Its AddHouse on the empty list
            // always returns true.
            worldHouse = new PlayerWorldHousesData(scene.name);

            result = worldHouse.AddHouse(houseGUID);

            worldHouses.Add(worldHouse);
        }

        return result;
    }

    public bool RemoveHouse(Scene scene, Guid houseGUID)
    {
        if (worldHouses == null)
        {
            worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }

        bool result = false;

        PlayerWorldHousesData worldHouse = worldHouses.Find(x => x.GetSceneName() == scene.name);
        if (worldHouse != null)
        {
            result = worldHouse.RemoveHouse(houseGUID);
            // An entry left with no houses is removed, so it is neither saved nor sent.
            if (worldHouse.GetHousesCount() == 0)
            {
                worldHouses.Remove(worldHouse);
            }
        }

        return result;
    }

    public bool ContainsHouse(Scene scene, Guid houseGUID)
    {
        if (worldHouses == null)
        {
            worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }

        PlayerWorldHousesData worldHouse = worldHouses.Find(x => x.GetSceneName() == scene.name);
        if (worldHouse != null)
        {
            return worldHouse.ContainsHouse(houseGUID);
        }
        return false;
    }

    public List<Guid> GetHouses(Scene scene)
    {
        // Returns null, not an empty list, when the scene has no entry. The list that is returned
        // is the entry's live list.
        List<Guid> result = null;

        PlayerWorldHousesData worldHouse = worldHouses.Find(x => x.GetSceneName() == scene.name);
        if (worldHouse != null)
        {
            result = worldHouse.GetHousesGUID();
        }

        return result;
    }

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if (worldHouses == null)
        {
            worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }
        foreach (PlayerWorldHousesData worldData in worldHouses)
        {
            // Null entries are skipped, and each remaining entry drops its empty GUIDs.
            if (worldData != null)
            {
                worldData.PostLoad();
            }
        }
    }

    public bool IsValid()
    {
        // Valid only if no scene entry holds an empty GUID.
        foreach (PlayerWorldHousesData worldHouse in worldHouses)
        {
            if (!worldHouse.IsValid())
            {
                return false;
            }
        }
        return true;
    }
}
