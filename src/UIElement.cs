/*
 * Base component for UI panels, whose visibility is the GameObject's own active flag. Show and
 * Hide raise onShow and onHide only on a real change, while ForceShow and ForceHide also raise
 * onForceShow or onForceHide on every call. While enabled, it listens for Rewired's
 * last-active-controller change. When a joystick takes over it selects firstSelected through the
 * shared ConstantEventSystem, and for other controllers it clears the selection. It also spawns
 * child elements directly or from Addressables, runs delayed show and hide on real-time
 * coroutines, and pauses the input managers of local player controllers. Hooking, selection and
 * controller-type queries do nothing, or return defaults, while ReInput isn't ready.
 */
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[DisallowMultipleComponent]
public class UIElement : MonoBehaviour, IUIElement
{
    [Header("UIElement")]
    [SerializeField]
    private GameObject firstSelected = null;

    public Action onShow;
    public Action onHide;

    public Action onForceShow;
    public Action onForceHide;

    /// <summary>
    /// Set by PauseInput and cleared by ResumeInput, so repeated calls to either act only once.
    /// </summary>
    private bool bPauseInput = false;

    /// <summary>
    /// The pending coroutine from Hide(float); only one is tracked, and Hide() stops it.
    /// </summary>
    private Coroutine hideCoroutine = null;
    
    protected virtual void Awake()
    {
        
    }

    protected virtual void Start()
    {
        
    }

    protected virtual void OnEnable()
    {
        // If ReInput isn't ready when the element is enabled, the handler stays unhooked until the
        // next disable and enable.
        HookLastActiveControllerChangedEvent();
    }

    protected virtual void OnDisable()
    {
        UnhookLastActiveControllerChangedEvent();
    }

    protected virtual void HookLastActiveControllerChangedEvent()
    {
        if (!ReInput.isReady) return;
        ReInput.controllers.AddLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
    }

    protected virtual void UnhookLastActiveControllerChangedEvent() {
        if (!ReInput.isReady) return;
        ReInput.controllers.RemoveLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
    }

    protected virtual void OnLastActiveControllerChanged(Rewired.Controller controller)
    {
        // A null controller is dropped before its type is read; otherwise the type goes to the
        // overload below, which subclasses can override.
        if (object.ReferenceEquals(controller, null)) return;
        var type = controller.type;
        OnLastActiveControllerChanged(type, controller);
    }

    public virtual void SetFirstSelected()
    {
        try
        {
            if (gameObject == null)
            {
                return;
            }
            
            // Selection is skipped while the CanvasGroup returned by GetComponentElseParent is
            // non-interactable; with no group found, selection goes ahead.
            var canvasGroup = gameObject.GetComponentElseParent<CanvasGroup>();
            if (canvasGroup && !canvasGroup.interactable)
            {
                return;
            }
            
            if (firstSelected)
            {
                SetSelected(firstSelected);
            }
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so callers such as Show and the controller
            // handler keep running.
            Debug.LogError(e);
        }

    }

    protected virtual void OnLastActiveControllerChanged(Rewired.ControllerType controllerType,
        Rewired.Controller controller)
    {
        // Example: switching to a gamepad while nothing is selected, or while the selected object
        // is inactive in the hierarchy, selects firstSelected. Switching to any other controller
        // type, such as keyboard or mouse, clears the selection.
        if (controllerType == ControllerType.Joystick)
        {
            if (GetSelected() == null || GetSelected().activeInHierarchy == false){
                SetFirstSelected();
            }
        }
        else
        {
            SetSelected(null);
        }
    }

    public virtual void ForceShow()
    {
        // Unlike Show, this raises onForceShow even when the element was already visible; the
        // joystick selection step runs in both cases.
        if (IsShowing() == false)
        {
            gameObject.SetActive(true);
            onShow?.Invoke();
        }

        if (GetActiveControllerType() == ControllerType.Joystick)
        {
            SetFirstSelected();
        }
        
        onForceShow?.Invoke();
    }

    public virtual void Show()
    {
        // onShow fires only on the inactive-to-active change, but a repeated Show still reapplies
        // the joystick selection.
        if (IsShowing() == false) {
            gameObject.SetActive(true);
            onShow?.Invoke();
        }

        if (GetActiveControllerType() == ControllerType.Joystick) {
            SetFirstSelected();
        }
    }

    public virtual void CreateAddressable(AssetReference prefab, Action<UIElement> onCreated)
    {
        // The instance is parented to this transform with its local values kept. When the load
        // status isn't Succeeded, the callback does nothing and onCreated is never called.
        var handle = prefab.InstantiateAsync(transform, false);
        handle.Completed += x =>
        {
            if (x.Status == AsyncOperationStatus.Succeeded)
            {
                var addressableRectTransform = x.Result.GetComponent<RectTransform>();
                var uiElement = x.Result.GetComponent<UIElement>();
                
                if (uiElement && addressableRectTransform)
                {
                    // The rect layout is captured before anything touches the new element and
                    // restored at the end, after onCreated and the position and scale reset.
                    var localOffsetMin = addressableRectTransform.offsetMin;
                    var localOffsetMax = addressableRectTransform.offsetMax;
                    var localAnchorMin = addressableRectTransform.anchorMin;
                    var localAnchorMax = addressableRectTransform.anchorMax;
                    
                    // Ties Addressables.ReleaseInstance to the added component's onDestroyed
                    // callback for this instance.
                    var uiOnDestroyCallback = uiElement.gameObject.AddComponent<UIOnDestroyCallback>();
                    if (uiOnDestroyCallback)
                    {
                        uiOnDestroyCallback.onDestroyed += uiObj =>
                        {
                            Addressables.ReleaseInstance(uiObj);
                        };
                    }

                    // The new element starts hidden: ForceHide deactivates it and raises onHide if
                    // the prefab was active, then raises onForceHide, all before onCreated sees
                    // it.
                    uiElement.ForceHide();
                    onCreated?.Invoke(uiElement);
                    
                    // rebind to the parent
                    var localPosition = uiElement.transform.localPosition;
                    // Depth is zeroed and scale reset to one after onCreated, so any change the
                    // callback made to these two values is overwritten.
                    localPosition.z = 0;
                    uiElement.transform.localPosition = localPosition;
                    uiElement.transform.localScale = Vector3.one;

                    addressableRectTransform.offsetMin = localOffsetMin;
                    addressableRectTransform.offsetMax = localOffsetMax;
                    addressableRectTransform.anchorMin = localAnchorMin;
                    addressableRectTransform.anchorMax = localAnchorMax;
                }
                else
                {
                    // Without both a UIElement and a RectTransform, the instance is released at
                    // once and onCreated is not called.
                    Addressables.ReleaseInstance(handle);
                    Debug.LogError("Can't spawn UI because the UI isn't a UIElement");
                }
            }
        };
    }

    public virtual UIElement Create(UIElement prefab)
    {
        // Plain synchronous instantiation under this transform; unlike CreateAddressable, the copy
        // is neither hidden nor hooked for release.
        return GameObject.Instantiate(prefab, transform, false);
    }

    public virtual void Hide()
    {
        if (IsShowing())
        {
            if (hideCoroutine != null)
            {
                StopCoroutine(hideCoroutine);
                hideCoroutine = null;
            }
            gameObject.SetActive(false);
            onHide?.Invoke();
        }
    }
    
    public virtual void ForceHide()
    {
        if (IsShowing())
        {
            gameObject.SetActive(false);
            onHide?.Invoke();
        }
        
        // onForceHide fires on every call, even for an element already hidden; the tracked delayed
        // hide is not touched here.
        onForceHide?.Invoke();
    }

    public virtual void Hide(float delayTime)
    {
        // Starting a new delayed hide cancels the previous one, so only the last delay counts;
        // WaitForSecondsRealtime ignores Time.timeScale. Example: Hide(2) followed one second
        // later by Hide(0.5) hides about 0.5 s after the second call.
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
            hideCoroutine = null;
        }
        hideCoroutine = StartCoroutine(HideDelayed());
        IEnumerator HideDelayed() {
            yield return new WaitForSecondsRealtime(delayTime);
            Hide();
        }
    }
    
    public virtual void Show(float delayTime)
    {
        IEnumerator ShowDelayed() {
            yield return new WaitForSecondsRealtime(delayTime);
            if (this) Show();
        }
        // Delayed shows are not tracked, so several can queue. Hide stops those started while
        // active; an inactive object cannot run coroutines, so those run on the network
        // coroutine runner.
        if (gameObject.activeInHierarchy) StartCoroutine(ShowDelayed());
        else HawkNetworking.NetworkCoroutine.Instance.StartCoroutine(ShowDelayed());
    }
    
    public virtual void Toggle()
    {
        // Decides by IsShowing, so an element that is itself active but sits under an inactive
        // parent gets hidden, not shown.
        if (IsShowing())
        {
            Hide();
        }
        else
        {
            Show();
        }
    }
    
    public void AddLBPressedCallback(Action OnLBPressed)
    {
        // These four forward to the shared event system and do nothing while ReInput isn't ready.
        if (GetPlayerEventSystem())
        {
            GetPlayerEventSystem().AddLBPressedCallback(OnLBPressed);
        }
    }
    
    public void AddRBPressedCallback(Action OnRBPressed)
    {
        if (GetPlayerEventSystem())
        {
            GetPlayerEventSystem().AddRBPressedCallback(OnRBPressed);
        }
    }

    public void RemoveLBPressedCallback(Action OnLBPressed)
    {
        if (GetPlayerEventSystem())
        {
            GetPlayerEventSystem().RemoveLBPressedCallback(OnLBPressed);
        }
    }
    
    public void RemoveRBPressedCallback(Action OnRBPressed)
    {
        if (GetPlayerEventSystem())
        {
            GetPlayerEventSystem().RemoveRBPressedCallback(OnRBPressed);
        }
    }

    public virtual bool IsShowing()
    {
        // The this check covers a destroyed component. activeSelf ignores parents, so an element
        // whose parent is inactive still counts as showing.
        return this && gameObject.activeSelf;
    }

    public GameObject GetSelected()
    {
        if (GetPlayerEventSystem())
        {
            return GetPlayerEventSystem().GetSelected();
        }

        return null;
    }

    public void SetSelected(GameObject selected)
    {
        var eventSys = GetPlayerEventSystem();
        if (eventSys)
        {
            eventSys.SetSelected(selected);
        }
    }

    public virtual PlayerEventSystem GetPlayerEventSystem()
    {
        // Without a ready ReInput no event system is returned, which makes SetSelected a no-op and
        // GetSelected return null.
        if (!ReInput.isReady) return null;
        return UnitySingleton<ConstantEventSystem>.Instance;
    }

    public virtual ControllerType GetActiveControllerType()
    {
        // Custom is returned while ReInput isn't ready; because it isn't Joystick, Show and
        // ForceShow then skip selection.
        if (!ReInput.isReady) return ControllerType.Custom;
        return ReInput.controllers.GetLastActiveControllerType();
    }

    public Player GetLastActivePlayer()
    {
        var activeController = ReInput.controllers.GetLastActiveController();

        Player lastActivePlayer = null;
        // The first player whose controllers include the last active controller is returned; null
        // if none matches.
        foreach (var player in ReInput.players.Players)
        {
            if (object.ReferenceEquals(player, null)) continue;
            if (player.controllers.ContainsController(activeController))
            {
                lastActivePlayer = player;
                break;
            }
        }

        return lastActivePlayer;
    }

    public void SetFirstSelected(GameObject firstSelected, bool bForceSelected)
    {
        // The stored object is what SetFirstSelected() and joystick changes select later. With
        // bForceSelected it is also selected now, and a null value then clears the selection.
        this.firstSelected = firstSelected;

        if (bForceSelected)
        {
            SetSelected(firstSelected);
        }
    }

    public GameObject GetFirstSelected()
    {
        return firstSelected;
    }

    public void PauseInput()
    {
        if (bPauseInput) return;
        bPauseInput = true;

        // Each local player controller's input manager is paused with this element as the
        // argument, and ResumeInput hands the same element to Resume. Missing controllers or
        // managers are skipped.
        GameInstance.Instance.IterateLocalPlayerControllers(localController =>
        {
            if (localController == false) return;
            var inputManager = localController.GetPlayerControllerInputManager();
            if (!inputManager) return;
            inputManager.Pause(this);
        });
    }

    public void ResumeInput()
    {
        if (bPauseInput == false) return;
        bPauseInput = false;

        GameInstance.Instance.IterateLocalPlayerControllers(localController =>
        {
            if (localController == false) return;
            var inputManager = localController.GetPlayerControllerInputManager();
            if (!inputManager) return;
            inputManager.Resume(this);
        });
    }
}
