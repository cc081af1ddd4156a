// Stand-in for FMODUnity.StudioListener (the FMOD audio engine is not here): a listener component holding its number.
using UnityEngine;

namespace FMODUnity
{
    public class StudioListener : MonoBehaviour
    {
        public int ListenerNumber;
    }
}
