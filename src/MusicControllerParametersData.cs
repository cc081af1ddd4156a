/*
 * Lists music parameters (title, index and GUID string) in one asset loaded from Resources and
 * offers static lookups by GUID. BakeParams indexes the list into a dictionary. OnValidate rebakes
 * after editor changes, and GetParamData bakes on first use while the dictionary is still null, as
 * it is whenever OnValidate has not run. The loaded asset is cached in a static field after the
 * first successful load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MusicControllerParamData
{
    public string title;
    public int index;
    /// <summary>
    /// Shown read-only in the inspector; BakeParams parses this string into the dictionary key.
    /// </summary>
    [HawkReadOnly()]
    public string guid;
}

[CreateAssetMenu(fileName = "MusicControllerParametersData", menuName = "ScriptableObjects/Data/MusicControllerParametersData", order = 1)]
public class MusicControllerParametersData : ScriptableObject
{
    #region Members
    /// <summary>
    /// This cache is filled by GetLoaded. It stays null while the Resources load fails, so each
    /// call retries the load.
    /// </summary>
    private static MusicControllerParametersData instance;
    
    [SerializeField]
    private List<MusicControllerParamData> paramDatas;
    private Dictionary<Guid, MusicControllerParamData> paramDatasDic;
    #endregion

    #region Private Functions

    private void OnValidate()
    {
        BakeParams();
    }

    private void BakeParams()
    {
        paramDatasDic = new Dictionary<Guid, MusicControllerParamData>(paramDatas.Count);

        for (int i = 0; i < paramDatas.Count; i++)
        {
            Guid guid;
            // Entries whose GUID string fails to parse are skipped, and for duplicate GUIDs the
            // first entry in list order wins.
            if (Guid.TryParse(paramDatas[i].guid, out guid) && !paramDatasDic.ContainsKey(guid))
            {
                paramDatasDic.Add(guid, paramDatas[i]);
            }
        }
    }

    private static MusicControllerParametersData GetLoaded()
    {
        if (instance == null)
        {
            instance = Resources.Load<MusicControllerParametersData>("ScriptableObject/Data/MusicControllerParametersData");
        }

        return instance;
    }
    #endregion

    #region Public Functions

    public static List<MusicControllerParamData> GetAllParams()
    {
        MusicControllerParametersData loadedData = GetLoaded();

        if (loadedData)
        {
            // Returns the live list, so changes made by the caller alter the asset's data. A
            // missing asset yields a fresh empty list instead.
            return loadedData.paramDatas;
        }

        return new List<MusicControllerParamData>();
    }

    public static MusicControllerParamData GetParamData (string guid)
    {
        // Guid.Parse throws on a malformed or null string, unlike the TryParse used when baking.
        return GetParamData (Guid.Parse(guid));
    }

    public static MusicControllerParamData GetParamData(Guid guid)
    {
        MusicControllerParametersData loadedData = GetLoaded ();
        if (loadedData)
        {
            if (loadedData.paramDatasDic == null)
            {
                loadedData.BakeParams ();
            }

            MusicControllerParamData controllerParameter;
            if (loadedData.paramDatasDic.TryGetValue(guid, out controllerParameter))
            {
                return controllerParameter;
            }
        }

        return null;
    }
    #endregion
}
