/*
 * Routes FMOD events through per-room player occupancy, so sounds tied to a SoundRoom are heard
 * only while at least one player is inside it, or play with the SoundRoomOcclusion parameter
 * raised when occlusion is requested. Trigger code reports occupancy through PlayerEnterRoom and
 * PlayerExitRoom, which fill playersInRooms. One-shots check occupancy once, when they are fired.
 * Long-lived instances from CreateInstance are stored in attachedInstances, and Update
 * re-evaluates them every frame, fading volume, pausing or setting occlusion. Instances made by
 * CreateInstance should go back through ReleaseInstance, so they leave the tracked list before
 * being released.
 */
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// A single manager instance. The static methods below reach it through Instance and do nothing, or
/// return a default handle, when no manager exists.
/// </summary>
[UnitySingleton(useDontDestroyOnLoad: true)]
public class WobblySoundRoomManager : UnitySingleton<WobblySoundRoomManager>
{
    #region Variables

    /// <summary>
    /// The occlusion parameter inside FMOD, needs to be the same in FMOD and here
    /// </summary>
    private const string SoundRoomOcclusion_Parmeter = "SoundRoomOcclusion";
    
    /// <summary>
    /// List of player and the rooms they are in
    /// </summary>
    private Dictionary<SoundRoom, List<PlayerCharacter>> playersInRooms =
        new Dictionary<SoundRoom, List<PlayerCharacter>>();

    /// <summary>
    /// List of all attachable instances
    /// </summary>
    private List<KeyValuePair<SoundRoom, List<RoomEventInstance>>> attachedInstances =
        new List<KeyValuePair<SoundRoom, List<RoomEventInstance>>>();
    #endregion

    #region Public Functions
    /// <summary>
    /// WobblySoundRoomManager is singleton its meant to be accessed using WobblySoundRoomManager.Instance
    /// However these functions are wrapped with static functions with the same name so you don't have to write All these checks
    /// </summary>
    public static void PlayOneShot(SoundRoomData roomData, string path, Vector3 position = default)
    {
        PlayOneShot(roomData.soundRoom, roomData.bOcclusion, path, position);
    }

    public static void PlayOneShot(SoundRoomData roomData, string path, GameObject gameObject)
    {
        PlayOneShotAttached(roomData.soundRoom, roomData.bOcclusion, path, gameObject);
    }

    /// <summary>
    /// Each static wrapper checks Instance first, so a call made with no manager in the scene is
    /// dropped without error.
    /// </summary>
    public static void PlayOneShot(SoundRoom soundRoom, bool bOcclusion, string path, Vector3 position = default)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.PlayOneShot_Internal(soundRoom, bOcclusion, path, position);
        }
    }

    public static void PlayOneShot(SoundRoom soundRoom, string path, Vector3 position = default)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.PlayOneShot_Internal(soundRoom, false, path, position);
        }
    }

    public static void PlayOneShotAttached(SoundRoomData soundRoom, string path, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.PlayOneShotAttached_Internal(soundRoom.soundRoom, soundRoom.bOcclusion, path, gameObject);
        }
    }

    public static void PlayOneShotAttached(SoundRoom soundRoom, bool bOcclusion, string path, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.PlayOneShotAttached_Internal(soundRoom, bOcclusion, path, gameObject);
        }
    }

    public static void PlayOneShotAttached(SoundRoom soundRoom, string path, GameObject gameObject)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.PlayOneShotAttached_Internal(soundRoom, false, path, gameObject);
        }
    }

    public static EventInstance CreateInstance(SoundRoomData roomData, string path, float fadeTime = 1.0f)
    {
        return CreateInstance(roomData.soundRoom, roomData.bOcclusion, path, fadeTime);
    }

    public static EventInstance CreateInstance(SoundRoom soundRoom, string path, float fadeTime = 1.0f)
    {
        EventInstance eventInstance = default;

        // Without a manager the caller receives a default EventInstance handle, not a created
        // event.
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            eventInstance = UnitySingleton<WobblySoundRoomManager>.Instance.CreateInstance_Internal(soundRoom, false, path, fadeTime);
        }

        return eventInstance;
    }

    public static EventInstance CreateInstance(SoundRoom soundRoom, bool bOcclusion, string path, float fadeTime = 1.0f)
    {
        EventInstance eventInstance = default;

        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            eventInstance = UnitySingleton<WobblySoundRoomManager>.Instance.CreateInstance_Internal(soundRoom, bOcclusion, path, fadeTime);
        }

        return eventInstance;
    }

    public static void ReleaseInstance(SoundRoomData soundRoom ,EventInstance eventInstance)
    {
        ReleaseInstance(soundRoom.soundRoom, eventInstance);
    }

    public static void ReleaseInstance(SoundRoom soundRoom, EventInstance eventInstance)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.ReleaseInstance_Internal(soundRoom, eventInstance);
            return;
        }

        // With no manager there is no tracked list to clean up, so the instance is released
        // directly.
        eventInstance.release();
    }

    public static void PlayerEnterRoom(SoundRoom soundRoom, PlayerCharacter playerCharacter)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.PlayerEnterRoom_Internal(soundRoom, playerCharacter);
        }
    }
    public static void PlayerExitRoom(SoundRoom soundRoom, PlayerCharacter playerCharacter)
    {
        if (UnitySingleton<WobblySoundRoomManager>.Instance)
        {
            UnitySingleton<WobblySoundRoomManager>.Instance.PlayerExitRoom_Internal(soundRoom, playerCharacter);
        }
    }

    /// <summary>
    /// Occupancy is stored as a list per room. A player who enters twice is listed twice and must
    /// exit twice before the room counts as empty.
    /// </summary>
    private void PlayerEnterRoom_Internal(SoundRoom soundRoom, PlayerCharacter playerCharacter)
    {
        if (playersInRooms.TryGetValue(soundRoom, out var playersInRoom))
        {
            playersInRoom.Add(playerCharacter);
        }
        else
        {
            var newPlayers = new List<PlayerCharacter>();
            newPlayers.Add(playerCharacter);
            playersInRooms.Add(soundRoom, newPlayers);
        }
    }

    /// <summary>
    /// Removes one occurrence of the player and drops the room key once its list is empty. This
    /// keeps the rule that playersInRooms contains a room only while someone is in it, which every
    /// ContainsKey check relies on. Exiting a room that has no entry does nothing.
    /// </summary>
    private void PlayerExitRoom_Internal(SoundRoom soundRoom, PlayerCharacter playerCharacter)
    {
        if (playersInRooms.TryGetValue(soundRoom, out var playerCharacters))
        {
            playerCharacters.Remove(playerCharacter);

            if (playerCharacters.Count == 0)
            {
                playersInRooms.Remove(soundRoom);
            }
        }
    }
    
    #endregion

    #region Private Functions
    /// <summary>
    /// One-shots are judged once, when fired. With room None, an occupied room or occlusion
    /// requested, the event plays; otherwise it is dropped. For example, an occluded sound in an
    /// empty room still plays, with SoundRoomOcclusion set to 1.
    /// </summary>
    private void PlayOneShot_Internal(SoundRoom soundRoom, bool bOcclusion, string path, Vector3 position = default)
    {
        bool bInRoom = playersInRooms.ContainsKey(soundRoom);
        if (soundRoom == SoundRoom.None || bInRoom || bOcclusion)
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(path);
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            if (bOcclusion && !bInRoom)
            {
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1.0f);
            }

            // Releasing right after start lets FMOD free the instance when it finishes. No handle
            // is kept, so later occupancy changes don't affect it.
            eventInstance.start();
            eventInstance.release();
        }
    }

    /// <summary>
    /// Follows the same play-or-drop rules as PlayOneShot_Internal, but the event follows
    /// gameObject's transform and Rigidbody instead of a fixed position. gameObject must not be
    /// null, since its transform is read.
    /// </summary>
    private void PlayOneShotAttached_Internal(SoundRoom soundRoom, bool bOcclusion, string path, GameObject gameObject)
    {
        bool bInRoom = playersInRooms.ContainsKey(soundRoom);
        if (soundRoom == SoundRoom.None || bInRoom || bOcclusion)
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(path);
            RuntimeManager.AttachInstanceToGameObject(eventInstance, gameObject.transform, gameObject.GetComponent<Rigidbody>());
            
            if (bOcclusion && !bInRoom)
            {
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1.0f);
            }

            eventInstance.start();
            eventInstance.release();
        }
    }

    /// <summary>
    /// Creates the event without starting it here, and registers it under its room so Update keeps
    /// it in step with occupancy.
    /// </summary>
    private EventInstance CreateInstance_Internal(SoundRoom soundRoom, bool bOcclusion, string path, float fadeTime = 1.0f)
    {
        // A null or empty path yields a default handle, and nothing is tracked.
        if (string.IsNullOrEmpty(path))
        {
            return default;
        }
        
        EventInstance eventInstance = RuntimeManager.CreateInstance(path);
        RoomEventInstance roomEvent = new RoomEventInstance();
        roomEvent.eventInstance = eventInstance;
        roomEvent.fadeTime = fadeTime;
        roomEvent.bOcclusion = bOcclusion;

        bool bInRoom = playersInRooms.ContainsKey(soundRoom);
        // Sets the initial state that Update would otherwise reach. An occluded event gets the
        // parameter only when the room is empty. A non-occluded event in a non-default room starts
        // at full volume and unpaused if the room is occupied, or silent and paused if not.
        if (bOcclusion)
        {
            if (!bInRoom)
            {
                eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1.0f);
            }
        }
        else if(soundRoom != default)
        {            
            roomEvent.eventInstance.setVolume(bInRoom ? 1f : 0f);
            roomEvent.eventInstance.setPaused(!bInRoom);
        }
        
        // attachedInstances is a list of room/list pairs searched linearly. A new pair is added
        // only when none exists for the room, so each room has at most one pair.
        int index = attachedInstances.FindIndex((x) =>
        {
            return x.Key == soundRoom;
        });

        if (index >= 0)
        {
            attachedInstances[index].Value.Add(roomEvent);
        }
        else
        {
            var newList = new List<RoomEventInstance>();
            newList.Add(roomEvent);
            attachedInstances.Add(new KeyValuePair<SoundRoom, List<RoomEventInstance>>(soundRoom, newList));
        }

        return eventInstance;
    }

    /// <summary>
    /// Removes every tracked entry whose FMOD handle matches, drops the room's pair once it is
    /// empty, then releases the instance. The instance is unpaused first, since Update may have
    /// paused it while its room was empty.
    /// </summary>
    private void ReleaseInstance_Internal(SoundRoom soundRoom, EventInstance eventInstance)
    {
        int index = attachedInstances.FindIndex((x) =>
        {
            return x.Key == soundRoom;
        });

        if (index >= 0)
        {
            attachedInstances[index].Value.RemoveAll((x) =>
            {
                return x.eventInstance.handle == eventInstance.handle;
            });

            if (attachedInstances[index].Value.Count == 0)
            {
                attachedInstances.RemoveAt(index);
            }
        }
        
        eventInstance.setPaused(false);
        eventInstance.release();
    }
    
    private void Update()
    {
        for (int i = 0; i < attachedInstances.Count; ++i)
        {
            var attachedInstance = attachedInstances[i];

            // Events created with the default room are never faded, paused or occluded after
            // creation.
            if (attachedInstance.Key == default)
            {
                continue;
            }

            // Occupied room: non-occluded events fade up, and every event in the room is unpaused.
            if (playersInRooms.ContainsKey(attachedInstance.Key))
            {
                for (int j = 0; j < attachedInstance.Value.Count; ++j)
                {
                    RoomEventInstance roomEvent = attachedInstance.Value[j];

                    if (!roomEvent.bOcclusion)
                    {
                        roomEvent.eventInstance.getVolume(out var volume);
                        // fadeTime acts as a rate in volume units per second. With fadeTime 2 at
                        // 60 fps (deltaTime about 0.0167), volume rises by about 0.033 per frame
                        // and goes from 0 to 1 in half a second.
                        volume = Mathf.MoveTowards(volume, 1.0f, Time.deltaTime * roomEvent.fadeTime);
                        roomEvent.eventInstance.setVolume(volume);
                    }
                    else
                    {
                        // bOcclusion is true on this branch, so the parameter is reset to 0 only
                        // while bCurrentOcclusion is false.
                        if (roomEvent.bCurrentOcclusion != roomEvent.bOcclusion)
                        {
                            roomEvent.bCurrentOcclusion = false;
                            roomEvent.eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 0.0f);
                        }
                    }

                    roomEvent.eventInstance.setPaused(false);
                }
            }
            else
            {
                // Empty room: non-occluded events fade down and pause once silent. Occluded events
                // keep playing with the occlusion parameter raised.
                for (int j = 0; j < attachedInstance.Value.Count; ++j)
                {
                    RoomEventInstance roomEvent =
                        attachedInstance.Value[j];

                    if (!roomEvent.bOcclusion)
                    {
                        roomEvent.eventInstance.getVolume(out var volume);
                        volume = Mathf.MoveTowards(volume, 0.0f, Time.deltaTime * roomEvent.fadeTime);
                        roomEvent.eventInstance.setVolume(volume);
                        // Pausing only when volume reaches 0 lets the whole fade-out be heard.
                        roomEvent.eventInstance.setPaused(volume <= 0.0f);
                    }
                    else
                    {
                        if (roomEvent.bCurrentOcclusion != roomEvent.bOcclusion)
                        {
                            // Recording the new state means the parameter is written on the frame
                            // the room becomes empty, not on every frame after.
                            roomEvent.bCurrentOcclusion = true;
                            roomEvent.eventInstance.setParameterByName(SoundRoomOcclusion_Parmeter, 1.0f);
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Returns the live dictionary, not a copy. Callers see changes at once, and any edits they
    /// make change the occupancy the manager uses.
    /// </summary>
    public Dictionary<SoundRoom, List<PlayerCharacter>> GetPlayersInRoom()
    {
        return playersInRooms;
    }
    #endregion
}
