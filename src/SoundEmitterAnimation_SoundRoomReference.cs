/*
 * Exposes one inspector-assigned sound room data asset, which animation sound states on the same
 * GameObject read.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class SoundEmitterAnimation_SoundRoomReference : MonoBehaviour
{
    [SerializeField]
    SoundRoomData soundRoomData;

    public SoundRoomData GetSoundRoomData()
    {
        return soundRoomData;
    }
}
