/*
 * Stores the save data as files under a per-user folder on desktop, keeps a rolling set of zipped
 * backups, and moves files from the old layout into the slot layout. Load and Save turn files into
 * ISaveGame objects and back, as JSON or binary. Saves go through a temporary file. The base class
 * calls these methods from LoadAll and SaveAll. OnSaveAll then starts a background task that
 * copies the whole save folder, zips the copy and trims the backup folder to a set number of
 * entries. When a slot finishes loading, the old-format files are read once, copied to a backup
 * folder, deleted and written into that slot.
 */
using System;
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Steamworks;
using System.Collections.Generic;
using System.Threading.Tasks;
using HawkNetworking;
using System.IO.Compression;

public class ComputerSaveGameManager : SaveGameManager
{
    //============================================================================
    //===========================         Base        ===========================
    //============================================================================

    private const string BACKUP_OLD = "/GameSaves/Backup_Old/";
    /// <summary>
    /// Upper bound on entries kept in the zipped backup folder, counting files and directories
    /// alike.
    /// </summary>
    private const int MAX_BACKUPS = 20;

    /// <summary>
    /// Makes the old-save conversion run at most once per manager instance, including the re-entry
    /// caused by SetActiveSlot below.
    /// </summary>
    private bool bConvertedOldSave;

    protected override void OnActiveSlotLoaded(SaveSlotInfoData saveSlotInfoData)
    {
        base.OnActiveSlotLoaded(saveSlotInfoData);

        try
        {
            // A failed conversion is only logged, so loading the slot still completes.
            ConvertOldSaveSystemToSlotSystem();
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    private void ConvertOldSaveSystemToSlotSystem()
    {
        if (activeSlotInfoData == null)
            return;

        if (bConvertedOldSave)
            return;

        // Set before any work, because SetActiveSlot further down can call OnActiveSlotLoaded
        // again and so re-enter this method.
        bConvertedOldSave = true;
        
        //Load Old Data
        SavePlayerPersistentData OldSystemPlayer = ConvertOldLoadDelete<SavePlayerPersistentData>("SystemPlayer", SAVE_PATH, BACKUP_OLD, false);
        // The old system player took the first position, so only the remaining local players have
        // separate files. For example, a maximum of 4 gives files LocalPlayer_2 to LocalPlayer_4,
        // and these land in playerPersistentDatas[1] to [3].
        SavePlayerPersistentData[] OldLocalPlayers = new SavePlayerPersistentData[GameInstance.GetMaxAllowedLocalPlayers() - 1];
        SavePlayerSettingsData[] OldPlayerSettingsData = new SavePlayerSettingsData[GameInstance.GetMaxAllowedLocalPlayers()];

        for (int x = 0; x < OldLocalPlayers.Length; x++)
        {
            OldLocalPlayers[x] = ConvertOldLoadDelete<SavePlayerPersistentData>("LocalPlayer_" + (x + 2).ToString(), SAVE_PATH, BACKUP_OLD, false);
        }

        for (int x = 0; x < OldPlayerSettingsData.Length; x++)
        {
            // Settings files are numbered from 1, so index 0 reads PlayerSettingsData_1.
            OldPlayerSettingsData[x] = ConvertOldLoadDelete<SavePlayerSettingsData>("PlayerSettingsData_" + (x + 1).ToString(), SETTINGS_PATH, BACKUP_OLD, false);
        }

        //Older saves kept the player settings in the save folder
        for (int x = 0; x < OldPlayerSettingsData.Length; x++)
        {
            if (OldPlayerSettingsData[x] == null)
            {
                // Only slots still empty after reading the settings folder fall back to the same
                // file name in the save folder.
                OldPlayerSettingsData[x] = ConvertOldLoadDelete<SavePlayerSettingsData>("PlayerSettingsData_" + (x + 1).ToString(), SAVE_PATH, BACKUP_OLD, false);
            }
        }

        SaveMissionData oldMissionData = ConvertOldLoadDelete<SaveMissionData>("MissionData", SAVE_PATH, BACKUP_OLD, false);
        SaveStatsData oldStatsData = ConvertOldLoadDelete<SaveStatsData>("StatsData", SAVE_PATH, BACKUP_OLD, false);

        // The old data is moved into the slot only when the system player file existed. Any other
        // old files found have still been backed up and deleted by the calls above.
        if(OldSystemPlayer != null)
        {
            activeSlotInfoData.missionData = oldMissionData;
            activeSlotInfoData.statsData = oldStatsData;

            activeSlotInfoData.playerPersistentDatas[0] = OldSystemPlayer;
            for (int x = 0; x < OldLocalPlayers.Length; x++)
            {
                activeSlotInfoData.playerPersistentDatas[x + 1] = OldLocalPlayers[x];
            }

            activeSlotInfoData.playerSettingsData = OldPlayerSettingsData;

            activeSlotInfoData.lastSelectedPlayerSlot = 0; //System Player No Longer Exists
            // Passes the same slot object back through SetActiveSlot so the usual loaded-slot
            // handling runs. The converted flag stops this from converting again.
            SetActiveSlot(activeSlotInfoData);
            // Queues a full save for the next Update, so the converted data is written in the slot
            // layout.
            ForceSaveNextFrame();
        }
    }

    /// <summary>
    /// Reads one old-format file and returns its object, or null when the file is missing or cannot
    /// be parsed. The file is copied into backupPath first, and an existing backup is never
    /// overwritten. The original is then deleted whether or not parsing succeeded.
    /// </summary>
    public T ConvertOldLoadDelete<T>(string fileName, string path, string backupPath, bool bFriendly = true) where T : ISaveGame, new()
    {
        T data = default(T);

        if (data != null)
        {
            data.Default();
        }

        // All paths are built by plain string concatenation, so path and backupPath must begin and
        // end with a slash.
        string active_path = GetFullSavePath() + path + fileName + FILE_TYPE;
        string backup_path = GetFullSavePath() + backupPath;
        string backup_full_path = backup_path + fileName + FILE_TYPE;

        if (File.Exists(active_path) )
        {
            if (!Directory.Exists(backup_path))
            {
                Directory.CreateDirectory(backup_path);
            }

            if (!File.Exists(backup_full_path))
            {
                File.Copy(active_path, backup_full_path);
            }

            try
            {
                if (bFriendly)
                {
                    using (StreamReader sr = new StreamReader(active_path))
                    {
                        data = JsonUtility.FromJson<T>(sr.ReadToEnd());
                    }
                }
                else
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    using (FileStream fs = File.Open(active_path, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        data = (T)bf.Deserialize(fs);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }

            // Runs after the catch, so even a file that failed to deserialize is removed; its copy
            // stays in the backup folder.
            File.Delete(active_path);
        }

        if (data != null)
        {
            data.PostLoad();
        }
        return data;
    }

    //============================================================================
    //============================            ================================
    //============================================================================

    public override void LoadAll()
    {
        // Without a valid Steam client nothing is loaded, which also leaves the base bLoaded flag
        // false, so SaveAll refuses to save.
        if(!SteamClient.IsValid)
        {
            Debug.LogError("Steam Client isn't valid");
            return;
        }

        base.LoadAll();
    }

    public override void SaveAll()
    {
        if (!SteamClient.IsValid)
        {
            Debug.LogError("Steam Client isn't valid");
            return;
        }

        base.SaveAll();
    }

    protected override void OnSaveAll()
    {
        base.OnSaveAll();

        // Worked out on the calling thread, so the worker only gets a finished string and makes no
        // Unity or Steam calls.
        string savePath = GetFullSavePath();

        Task.Run(() =>
        {
            BackupSaves_Threaded(savePath);
        });
    }

    /// <summary>
    /// Runs on a thread-pool thread. It trims old backups, copies the save folder to a time-stamped
    /// folder, zips it and deletes the unzipped copy.
    /// </summary>
    private void BackupSaves_Threaded(string savePath)
    {
        try
        {
            //Backup
            string backupPath = savePath.Substring(0, savePath.Length - 1);
            backupPath += "_Backups/";

            if (!Directory.Exists(backupPath))
            {
                Directory.CreateDirectory(backupPath);
            }
            else
            {
                var directory = new DirectoryInfo(backupPath);
                var fileSystemEntries = directory.GetFileSystemInfos();

                // Trimming starts at MAX_BACKUPS entries.
                if (fileSystemEntries.Length >= MAX_BACKUPS)
                {
                    List<FileSystemInfo> sortedFileSystemEntries = new List<FileSystemInfo>(fileSystemEntries);
                    // Sorting list based on CreationTime, oldest first.
                    sortedFileSystemEntries.Sort((FileSystemInfo lhs, FileSystemInfo rhs) =>
                    {
                        return lhs.CreationTime.CompareTo(rhs.CreationTime);
                    });

                    // Leaves one free place for the zip made below. For example, 23 entries give
                    // 23 - 20 + 1 = 4 deletions of the oldest entries, which leaves 19 and then 20
                    // after this backup.
                    int deleteCount = fileSystemEntries.Length - MAX_BACKUPS + 1;
                    if (deleteCount > 0)
                    {
                        for (int i = 0; i < deleteCount; i++)
                        {
                            FileSystemInfo fileSystemInfo = sortedFileSystemEntries[i];
                            if ((fileSystemInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                DeleteDirectory(fileSystemInfo.FullName);
                            }
                            else
                            {
                                fileSystemInfo.Delete();
                            }
                        }
                    }
                }
            }

            //Depending on how much is saved, this could grow to a massive amount
            //Lets split it up into chucks of days
            TimeSpan timeSpan = DateTime.Now - DateTime.Today;
            // Seconds since midnight go into the format string as literal digits. At 01:00 the
            // name becomes the day-month-year followed by "_3600", so backups on the same day sort
            // within that day.
            long seconds = (long)timeSpan.TotalSeconds;
            string formattedData = DateTime.Now.ToString("dd-MM-yyyy_" + seconds);

            if (Directory.Exists(savePath))
            {
                string directoryCopyTo = backupPath + "Save_" + formattedData;

                try
                {
                    CopyToDirectory(savePath, directoryCopyTo + "/", true);

                    // Two backups in the same second share a name; the second one does not replace
                    // the existing zip.
                    if (!File.Exists(directoryCopyTo + ".zip"))
                    {
                        ZipFile.CreateFromDirectory(directoryCopyTo, directoryCopyTo + ".zip");
                    }
                }
                finally
                {
                    // Runs even if copying or zipping throws, so only the zip stays in the backup
                    // folder.
                    DeleteDirectory(directoryCopyTo);
                }
            }
        }
        catch (Exception e)
        {
            // The exception is handed to MainThreadManager.Run for LateUpdate, so the worker
            // thread does not log directly.
            MainThreadManager.Run(() =>
            {
                Debug.LogError(e.ToString());
            }, UpdateMode.LateUpdate, true);
        }
    }

    /// <summary>
    /// Deletes a folder tree depth-first: files first, then subfolders recursively, then the
    /// now-empty folder itself. Errors are logged, not thrown.
    /// </summary>
    static private void DeleteDirectory(string target_dir)
    {
        try
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                // Clears attributes such as read-only, which File.Delete would otherwise reject.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            if (Directory.Exists(target_dir))
            {
                Directory.Delete(target_dir, false);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error deleting directory " + target_dir + " Error: " + e.ToString());
        }
    }

    /// <summary>
    /// Copies a folder's files and, when recursive, its subfolders. File.CopyTo does not overwrite,
    /// so an existing target file throws; the catch logs it, and the files after it in that folder
    /// are skipped.
    /// </summary>
    static private void CopyToDirectory(string sourceDir, string destinationDir, bool recursive)
    {
        try
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Get the subdirectories for the specified directory.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyToDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error copy to directory: " + e.ToString());
        }
    }

    /// <summary>
    /// Calls onLoadedFile synchronously with the parsed object. When the file is missing or fails
    /// to parse, it passes a fresh defaulted object if bCreateIfNotAvaliable is set, and null
    /// otherwise. PostLoad runs on any non-null result.
    /// </summary>
    public override void Load<T>(Action<T> onLoadedFile, string fileName, string path, bool bFriendly = true, bool bCreateIfNotAvaliable = true)
    {
        T data = default(T);
        string full_path = GetFullSavePath() + path + fileName + FILE_TYPE;

        try
        {
            if (File.Exists(full_path))
            {

                FileAttributes fileAttributes = File.GetAttributes(full_path);
                // Removes only the read-only flag and keeps the other attributes as they were.
                fileAttributes &= ~FileAttributes.ReadOnly;
                File.SetAttributes(full_path, fileAttributes);

                if (bFriendly)
                {
                    using (StreamReader sr = new StreamReader(full_path))
                    {
                        data = JsonUtility.FromJson<T>(sr.ReadToEnd());
                    }
                }
                else
                {
                    BinaryFormatter bf = new BinaryFormatter();

                    using (FileStream fs = File.Open(full_path, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        data = (T)bf.Deserialize(fs);
                    }
                }
            }
        }
        catch(Exception e)
        {
            Debug.LogError("Something went wrong with loading type " + typeof(T) + " at path " + full_path + " : Error Log: " + e.ToString());
        }

        // Covers both a missing file and a parse error, since the catch leaves data null.
        if (data == null && bCreateIfNotAvaliable)
        {
            data = new T();
            data.Default();
        }

        if (data != null)
        {
            data.PostLoad();
        }

        if(onLoadedFile != null)
        {
            onLoadedFile(data);
        }
    }

    /// <summary>
    /// Writes the object to "&lt;name&gt;_Temp.sav" first and copies it over the real file only
    /// after writing finished. A failure mid-write therefore leaves the previous save in place.
    /// Null or invalid objects are skipped.
    /// </summary>
    public override void Save<T>(T file, string fileName, string path, bool bFriendly = true)
    {
        if (file == null)
            return;

        if(!file.IsValid())
        {
            Debug.LogError("Save file is corrupted, not saving: " + fileName);
            return;
        }

        // PreSave runs before serialization, so it can prepare fields for writing.
        file.PreSave();

        string full_path = GetFullSavePath() + path;
        // Built before full_path is extended with the file name, so the temp file sits in the same
        // folder.
        string temp_path = full_path + fileName + "_Temp.sav";

        try
        {
            if (!Directory.Exists(full_path))
            {
                Directory.CreateDirectory(full_path);
            }

            full_path = full_path + fileName + FILE_TYPE;

            if (bFriendly)
            {
                using (StreamWriter sw = new StreamWriter(temp_path))
                {
                    sw.Write(JsonUtility.ToJson(file, true));
                }
            }
            else
            {
                BinaryFormatter bf = new BinaryFormatter();
                using (FileStream fs = File.Open(temp_path, FileMode.Create, FileAccess.Write))
                {
                    bf.Serialize(fs, file);
                }
            }

            //Copy and override previous save only when no error
            if (File.Exists(temp_path))
            {
                // Overwrites the previous save. It is reached only if serialization did not throw,
                // because an exception jumps to the catch.
                File.Copy(temp_path, full_path, true);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
        finally
        {
            //delete temporary file
            if (File.Exists(temp_path))
            {
                // Runs on success and failure alike, so no temp file is left behind.
                File.Delete(temp_path);
            }
        }
    }

    public override void DeleteDirectory(string path, Action onComplete)
    {
        // Same root as GetFullSavePath. The whole folder tree is removed, and onComplete is called
        // synchronously even when the folder did not exist.
        string full_path = GetPersistentSavePath() + GetUserPath() + path;

        Debug.Log("Deleting directory at " + path);

        if (Directory.Exists(full_path))
        {
            Directory.Delete(full_path, true);
        }

        if(onComplete != null)
        {
            onComplete();
        }
    }

    public override string GetUserPath()
    {
        if (SteamClient.IsValid)
        {
            // Each Steam account gets its own folder named by its numeric SteamId.
            return "/" + Convert.ToString(SteamClient.SteamId) + "/";

        }
        else
        {
            return base.GetUserPath();
        }
    }
}
