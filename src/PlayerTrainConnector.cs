using UnityEngine;

/// <summary>
/// The couplings at the front and back of a train part. A cart is hitched by placing its front
/// coupling on the back coupling of the part ahead of it.
/// </summary>
[DisallowMultipleComponent]
public class PlayerTrainConnector : MonoBehaviour
{
    [SerializeField]
    private Transform frontConnection;

    [SerializeField]
    private Transform backConnection;

    /// <summary>
    /// Without a front coupling the part's own position is used.
    /// </summary>
    public Vector3 GetFrontPosition()
    {
        return frontConnection ? frontConnection.position : transform.position;
    }

    /// <summary>
    /// Without a back coupling the part's own position is used.
    /// </summary>
    public Vector3 GetBackPosition()
    {
        return backConnection ? backConnection.position : transform.position;
    }
}
