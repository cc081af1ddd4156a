// Stand-in for the CTAA (cinematic temporal anti-aliasing) plug-in's camera component (the plug-in is not here;
// nothing is drawn): a component the game enables or disables.
using UnityEngine;

public class CTAA_PC : MonoBehaviour
{
}
