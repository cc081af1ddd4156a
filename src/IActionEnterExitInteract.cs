/*
 * Defines the contract for objects a player enters and exits. Clients request entry or exit, and
 * the server reports back success on entering, success on exiting, or a failed request. Other
 * members supply availability, interact text, whether the key prompt shows, the GameObject, and an
 * ordering ID.
 */
using UnityEngine;

public interface IActionEnterExitInteract
{
    void RequestEnter(PlayerController playerController);
    void RequestExit(PlayerController playerController);

    void ServerSuccessfullyEntered(PlayerController playerController);
    void ServerSuccessfullyExited(PlayerController playerController);
    void ServerFailedRequest(PlayerController playerController);

    GameObject GetGameObject();
    bool IsAvaliableToEnter(PlayerController playerController);
    string GetInteractString(PlayerController playerController);

    bool IsInteractKeyDisplayed(PlayerController playerController);

    int GetOrderID();
}
