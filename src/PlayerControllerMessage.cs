/*
 * Sends a PlayerController reference, which may be null, over the network. Serialize writes a
 * presence flag and, when set, the controller's network ID; Deserialize reads the same order and
 * looks the controller up by that ID in the default network manager. The two methods must stay in
 * the same field order. An implicit conversion lets the message be used directly where a
 * PlayerController is expected.
 */
using HawkNetworking;

/// <summary>
/// This can also serve as a template class to send player controllers over RPCs
/// </summary>
[System.Serializable]
public class PlayerControllerMessage : IHawkMessage
{
    #region [Public Base Class Methods]
    public void Deserialize(HawkNetReader reader)
    {
        bool bHasController = reader.ReadBoolean();
        if (bHasController)
        {
            // The ID is read only when the flag was true, matching Serialize, which writes no ID
            // for a null controller.
            uint networkID = reader.ReadUInt32();

            controller = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(networkID);
        }
        else
        {
            controller = null;
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(controller != null);

        // Unity's bool conversion also treats a destroyed controller as absent; the flag above
        // uses the overloaded != operator, which gives the same result.
        if (controller)
        {
            writer.Write(controller.networkObject.GetNetworkID());
        }
    }
    #endregion

    #region [Public Properties]
    // To use just more easily access variable
    public PlayerController controller;
    #endregion

    #region [Public Methods]
    public PlayerControllerMessage(PlayerController controller)
    {
        this.controller = controller;
    }

    /// <summary>
    /// Leaves controller null until Deserialize assigns it.
    /// </summary>
    public PlayerControllerMessage()
    {
    }
    #endregion

    #region [Public Casting Methods]
    public static implicit operator PlayerController(PlayerControllerMessage playerControllerMessage)
    {
        return playerControllerMessage.controller;
    }
    #endregion
}
