/*
 * Marks where a character sits in a vehicle and which controller currently occupies it. It
 * provides the pose, attach type, drive-mode flag and exit point for the seat, falling back to the
 * seat's own transform when no exit is set. OccupySeat and UnoccupySeat store or clear the
 * occupant; the getters only read state, except that the parent rigidbody is found once and
 * cached. Editor gizmos draw the seat and exit positions.
 */
using UnityEngine;

/// <summary>
/// This script defines the game object's position and rotation of the character sitting.
/// </summary>
[DisallowMultipleComponent]
public class PlayerSeat : MonoBehaviour
{
    #region [Declarations]
    [SerializeField, EnumFlag] private AttachType attachType = AttachType.AttachHip;
    [SerializeField] private SeatPose seatPose;
    [SerializeField] private Transform seatExitTransform;
    [SerializeField, Tooltip("Whether the character should go into holding steering wheel pose")]
    private bool bDriveMode;

    // State
    private Rigidbody seatRigidbody;
    /// <summary>
    /// Current occupant, or null when empty; it is only set through OccupySeat and UnoccupySeat.
    /// </summary>
    private PlayerController playerController;
    #endregion

    #region [Public]
    public bool IsVehicleSeatOccupied()
    {
        // Uses Unity's object-to-bool conversion, so a destroyed controller counts as not
        // occupying the seat.
        return playerController;
    }

    public Transform GetSeatTransform()
    {
        return transform;
    }

    public Transform GetSeatExitTransform()
    {
        return seatExitTransform ? seatExitTransform : GetSeatTransform();
    }

    public SeatPose GetSeatPose()
    {
        return seatPose;
    }

    public bool IsDriveMode()
    {
        return bDriveMode;
    }

    public Rigidbody GetSeatRigidbody()
    {
        if (!seatRigidbody)
        {
            // Searches this object and then its parents, and caches the result; a null result is
            // searched again on the next call.
            seatRigidbody = gameObject.GetComponentElseParent<Rigidbody>();
        }

        return seatRigidbody;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public AttachType GetAttachType()
    {
        return attachType;
    }
    #endregion

    #region [Occupy functions]
    public void OccupySeat(PlayerController playerController)
    {
        this.playerController = playerController;
    }

    public void UnoccupySeat()
    {
        playerController = null;
    }

    public PlayerController GetOccupier()
    {
        return playerController;
    }
    #endregion

    #region [MonoBehaviour Callbacks]
    private void OnDrawGizmos()
    {
        // Gizmo only for editor
        Gizmos.color = Color.cyan;
        // Boxes are raised by half a unit so that a one-unit cube sits on top of the point instead
        // of being centred on it.
        Gizmos.DrawWireCube(GetSeatTransform().position + Vector3.up * 0.5f, Vector3.one);

        Gizmos.color = Color.blue;
        Gizmos.DrawWireCube(GetSeatExitTransform().position + Vector3.up * 0.5f, Vector3.one);
    }
    #endregion
}
