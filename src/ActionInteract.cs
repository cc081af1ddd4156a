/*
 * Base for one-shot interactions that use the enter/exit interface without keeping a player
 * inside. An enter request runs the subclass's OnInteract and then sends the player's interactor
 * the failed-request notice. The success replies send the same notice, and exit requests do
 * nothing.
 */
using UnityEngine;

public abstract class ActionInteract : MonoBehaviour, IActionEnterExitInteract
{
    #region IActionEnterExitInteract

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public virtual bool IsAvaliableToEnter(PlayerController playerController)
    {
        return true;
    }

    #endregion

    #region ActionInteract Implements

    /// <summary>
    /// The interactor is notified only after OnInteract has returned.
    /// </summary>
    public void RequestEnter(PlayerController playerController)
    {
        OnInteract(playerController);
        ServerFailedRequest(playerController);
    }

    public void RequestExit(PlayerController playerController)
    {
        
    }

    /// <summary>
    /// Sends no notice when the player has no interactor.
    /// </summary>
    public void ServerFailedRequest(PlayerController playerController)
    {
        PlayerControllerInteractor controllableInteractor = playerController.GetPlayerControllerInteractor();
        if (controllableInteractor)
        {
            controllableInteractor.OnFailedActionRequest(this);
        }
    }

    public void ServerSuccessfullyEntered(PlayerController playerController)
    {
        ServerFailedRequest(playerController);
    }

    public void ServerSuccessfullyExited(PlayerController playerController)
    {
        ServerFailedRequest(playerController);
    }

    public virtual string GetInteractString(PlayerController playerController)
    {
        return "Interact";
    }

    public virtual bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        return true;
    }

    public virtual int GetOrderID()
    {
        return 0;
    }

    protected abstract void OnInteract(PlayerController playerController);

    #endregion
}
