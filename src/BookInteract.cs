/*
 * Opens a book in the world when a player enters the attached ActionEnterExitInteract area and,
 * for a local player, shows a book canvas after a short delay. Entry starts DelaySpawnBook, which
 * is tracked per controller in delayUI. After 1.5 seconds it asks the player's gameplay canvas to
 * load the addressable prefab, and the load callback moves the controller from delayUI into
 * spawnedUI. Exit stops a pending delay and hides and releases any shown canvas, and OnDestroy
 * releases whatever is still shown. The animator flag follows every enter and exit, local or not.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using HawkNetworking;
using System.Collections.Generic;
using System.Collections;

[RequireComponent(typeof(ActionEnterExitInteract))]
public class BookInteract : HawkNetworkBehaviour
{
    [SerializeField]
    private AssetReference bookCanvasPrefab;

    [SerializeField]
    private Animator bookWorldAnimator;

    /// <summary>
    /// Both dictionaries are created lazily on the first local entry, so they stay null on peers
    /// where no local player ever entered.
    /// </summary>
    private Dictionary<PlayerController, GameObject> spawnedUI;
    private Dictionary<PlayerController, Coroutine> delayUI;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        ActionEnterExitInteract enterExitInteract = GetComponent<ActionEnterExitInteract>();
        enterExitInteract.onPlayerEntered += OnPlayerEntered;
        enterExitInteract.onPlayerExited += OnPlayerExited;
        enterExitInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if(spawnedUI != null)
        {
            foreach(var kvp in spawnedUI)
            {
                if(kvp.Value)
                {
                    UIElement uiElement = kvp.Value.GetComponent<UIElement>();
                    if(uiElement)
                    {
                        uiElement.Hide();
                    }

                    Addressables.ReleaseInstance(kvp.Value);
                }
            }
        }
    }

    private void OnPlayerEntered(PlayerController controller)
    {
        if (!controller) return;

        if (controller.IsLocal())
        {
            if (spawnedUI == null)
                spawnedUI = new Dictionary<PlayerController, GameObject>();
            if (delayUI == null)
                delayUI = new Dictionary<PlayerController, Coroutine>();

            // A player who is already waiting keeps the first timer rather than starting a second
            // one.
            if (!delayUI.ContainsKey(controller))
            {
                Coroutine delay = StartCoroutine(DelaySpawnBook(controller));
                delayUI.Add(controller, delay);
            }
        }

        if (bookWorldAnimator)
        {
            bookWorldAnimator.SetBool("bOpen", true);
        }
    }

    private IEnumerator DelaySpawnBook(PlayerController controller)
    {
        yield return new WaitForSeconds(1.5f);
        // Remembers which delay entry this run belongs to, so the load callback can tell whether
        // that entry is still the current one.
        Coroutine self = delayUI[controller];

        PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas bookCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (bookCanvas)
            {
                bookCanvas.CreateAddressable(bookCanvasPrefab, delegate (UIElement x)
                {
                    // The delay entry stays until the canvas arrives, so a canvas whose player
                    // left (or whose entry was replaced) is released instead of kept.
                    Coroutine current;
                    if (!delayUI.TryGetValue(controller, out current) || current != self || spawnedUI.ContainsKey(controller))
                    {
                        Addressables.ReleaseInstance(x.gameObject);
                        return;
                    }
                    delayUI.Remove(controller);
                    spawnedUI.Add(controller, x.gameObject);
                    x.Show();
                });
                yield break;
            }
        }

        // With no UI or canvas to load into, the entry is dropped so a later entry can start a
        // fresh delay.
        delayUI.Remove(controller);
    }

    private void OnPlayerExited(PlayerController controller)
    {
        // spawnedUI is null only if no local player has entered, and delayUI is always created
        // alongside it.
        if(spawnedUI != null)
        {
            Coroutine delayCoroutine;
            if (delayUI.TryGetValue(controller, out delayCoroutine))
            {
                StopCoroutine(delayCoroutine);
                delayUI.Remove(controller);
            }

            GameObject ui;
            if (spawnedUI.TryGetValue(controller, out ui))
            {
                if (ui)
                {
                    UIElement uiElement = ui.GetComponent<UIElement>();
                    if (uiElement)
                    {
                        uiElement.Hide();
                    }
                    Addressables.ReleaseInstance(ui);
                }
                spawnedUI.Remove(controller);
            }
        }

        if (bookWorldAnimator)
        {
            bookWorldAnimator.SetBool("bOpen", false);
        }
    }

    /// <summary>
    /// Registered as the interact check in NetworkStart. This base version lets every player
    /// interact, and subclasses may override it.
    /// </summary>
    protected virtual bool IsAllowedToInteract(PlayerController playerController)
    {
        return true;
    }
}
