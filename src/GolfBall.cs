using UnityEngine;

/// <summary>
/// 
/// Marks an object as a golf ball
/// 
/// </summary>

[DisallowMultipleComponent]
[RequireComponent(typeof(GrabStat))]
public class GolfBall : MonoBehaviour
{
    
}
