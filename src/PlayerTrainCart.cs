using UnityEngine;

/// <summary>
/// A cart pulled by a train: the train's movement moves its rigidbody along the track behind the
/// part it is hitched to, and turns its wheel axles.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(PlayerTrainConnector))]
public class PlayerTrainCart : MonoBehaviour
{
    [SerializeField]
    private Transform[] wheelAxles = new Transform[0];

    private Rigidbody rigidbody;
    private PlayerTrainConnector trainConnector;

    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        trainConnector = GetComponent<PlayerTrainConnector>();
    }

    /// <summary>
    /// Moves the cart so that its front coupling meets the back coupling of the part ahead.
    /// </summary>
    public void ConnectBehindConnector(PlayerTrainConnector frontConnector)
    {
        if (!frontConnector || !trainConnector)
        {
            return;
        }

        Vector3 offset = frontConnector.GetBackPosition() - trainConnector.GetFrontPosition();
        Vector3 position = transform.position + offset;

        // As with placing on a node, the transform is moved too so the new position is read at
        // once.
        transform.position = position;
        if (rigidbody)
        {
            rigidbody.position = position;
        }
    }

    public Transform[] GetWheelAxles()
    {
        return wheelAxles;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public PlayerTrainConnector GetTrainConnector()
    {
        return trainConnector;
    }
}
