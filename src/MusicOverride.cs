/*
 * Scene component whose inspector GUID MusicManager plays as its unqueued default track.
 */
using UnityEngine;

public class MusicOverride : MonoBehaviour {
    [SerializeField, MusicController] private string musicGUID;

    public void Play(MusicManager musicManager, bool bForce) {
        musicManager.PlayMusic(null, musicGUID, bForce);
    }
}
