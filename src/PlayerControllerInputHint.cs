/*
 * Collects input hints registered by arbitrary owner objects and shows them on the player's hint
 * canvas. While gameplay input is enabled, it also calls each hint's action every frame. Hints are
 * stored twice: per owner in activeHints for lookup, and in allHintsData as a flat list in
 * insertion order. Add and remove calls keep both in step and set bHintsDirty. CheckHintsDirty
 * then rebuilds the active and shown lists at most once per Update, removing same-name duplicates
 * in favour of the lower order layer. Nothing runs until both the Rewired player and the hint
 * canvas have arrived through their assignment callbacks.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Rewired;

public class PlayerControllerInputHint : MonoBehaviour
{
    /// <summary>
    /// onInputHintChanged fires after each rebuild. onInputHintActionNameChanged fires when an
    /// owner/action pair is added or removed.
    /// </summary>
    public Action onInputHintChanged;
    public Action onInputHintActionNameChanged;

    private PlayerController playerController;
    private PlayerControllerInputManager playerControllerInputManager;
    private Rewired.Player player;
    private PlayerBasedUI playerBasedUI;
    private UIPlayerBasedGameplayInputHintCanvas inputHintCanvas;


    /// <summary>
    /// The InputHintData objects here are the same instances held in allHintsData.
    /// </summary>
    private Dictionary<object, InputObjectHints> activeHints = new Dictionary<object, InputObjectHints>();

    private List<InputHintData> allHintsData = new List<InputHintData>();
    /// <summary>
    /// validActiveHints drives the per-frame actions and ContainsAction. showActiveHints is what
    /// the canvas receives. Both are rebuilt only in CheckHintsDirty.
    /// </summary>
    private List<InputHintData> validActiveHints = new List<InputHintData>();
    private List<InputHintData> showActiveHints = new List<InputHintData>();


    /// <summary>
    /// This is a list, not a set: each HideInputHints call adds an entry, and hints stay hidden
    /// while any entry remains.
    /// </summary>
    private List<object> hideInputHintHandles = new List<object>();

    private bool bHintsDirty;


    private void Awake()
    {
        playerController = GetComponent<PlayerController>();
        playerControllerInputManager = GetComponent<PlayerControllerInputManager>();
        if (playerControllerInputManager)
            playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;

        if (playerController)
            playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;
    }

    private void Update()
    {
        // The rebuild and action calls happen first, then destroyed owners are swept. A sweep
        // marks the hints dirty, so its effect appears in the next frame's rebuild.
        UpdateHints();
        UpdateDeletedButNotClearedHints();
    }

    private void UpdateDeletedButNotClearedHints()
    {
        if(allHintsData.Count > 0)
        {
            for (int i = allHintsData.Count - 1; i >= 0; i--)
            {
                // RemoveHints can drop several entries at once, leaving the list shorter than i,
                // so the index is rechecked.
                if (i >= allHintsData.Count)
                    continue;

                var hintData = allHintsData[i];
                // The cast makes the comparison use Unity's destroyed-object check. A destroyed
                // owner therefore compares equal to null while the same reference still works as a
                // dictionary key.
                if ((UnityEngine.Object)hintData.handle == null)
                    RemoveHints(hintData.handle);
            }
        }
    }

    private void UpdateHints()
    {
        if (player == null)
            return;

        if (!inputHintCanvas)
            return;

        CheckHintsDirty();

        // The rebuild above runs regardless, but actions fire only while gameplay input is
        // enabled.
        if (playerControllerInputManager.IsGameplayInputEnabled())
        {
            for (int i = 0; i < validActiveHints.Count; i++)
            {
                var hintData = validActiveHints[i];
                hintData.onAction?.Invoke(hintData, player);
            }
        }
    }

    private void CheckHintsDirty()
    {
        if (!bHintsDirty)
            return;

        bHintsDirty = false;

        // Remove High Order Layer Same Action Name
        validActiveHints.Clear();
        showActiveHints.Clear();
        // Both lists start as copies of allHintsData in the same order. Removing index j from each
        // keeps them aligned.
        validActiveHints.AddRange(allHintsData);
        showActiveHints.AddRange(allHintsData);

        var optionsData = SaveGameManager.Instance.GetOptionsData();
        bool bShowInputHints = true;
        if (optionsData != null)
            bShowInputHints = optionsData.bShowInputHints;

        // Any outstanding hide request overrides the player's option.
        if (hideInputHintHandles.Count > 0)
            bShowInputHints = false;

        int allHintsDataCnt = allHintsData.Count;
        if (allHintsDataCnt > 0)
        {
            for (int i = allHintsDataCnt - 1; i >= 0; i--)
            {
                // Earlier passes may have shrunk the list below i.
                if (i >= validActiveHints.Count)
                    continue;

                var hintData = validActiveHints[i];

                for (int j = validActiveHints.Count - 1; j >= 0; j--)
                {
                    var validActiveHintData = validActiveHints[j];
                    if (validActiveHintData == hintData)
                        continue;

                    // Of two hints with the same action name, the one with the higher or equal
                    // layer is removed. Example: layers 2 at index 0 and 1 at index 1 leave the
                    // layer-1 hint. Two hints with equal layers leave the one at the higher index,
                    // which is the later-added hint.
                    if ((validActiveHintData.actionName == hintData.actionName)
                        && (validActiveHintData.orderLayer >= hintData.orderLayer))
                    {
                        validActiveHints.RemoveAt(j);
                        showActiveHints.RemoveAt(j);
                        continue;
                    }
                }
            }
        }

        int showActiveHintsCnt = showActiveHints.Count;
        if (showActiveHintsCnt > 0)
        {
            for (int i = showActiveHintsCnt - 1; i >= 0; i--)
            {
                // When hints are hidden, only bOverrideHideOption hints stay on the canvas.
                // validActiveHints still keeps the others, so their actions go on firing.
                if (!bShowInputHints)
                {
                    if (!showActiveHints[i].bOverrideHideOption)
                    {
                        showActiveHints.RemoveAt(i);
                        continue;
                    }
                }
            }
        }

        inputHintCanvas.SetHints(showActiveHints);
        onInputHintChanged?.Invoke();
    }

    /// <summary>
    /// Adding an existing owner/action pair updates that hint in place rather than creating
    /// another. The action-name event fires only for new pairs.
    /// </summary>
    public void AddHint(object handle, string actionName, string hintText, InputHintAction onAction, int orderLayer = 0, bool bOverrideHideOption = false)
    {
        InputObjectHints inputHintObject = null;
        if (!activeHints.TryGetValue(handle, out inputHintObject))
        {
            inputHintObject = new InputObjectHints(handle);
            activeHints.Add(handle, inputHintObject);
        }

        if(inputHintObject != null)
        {
            InputHintData inputHintData = null;
            if (!inputHintObject.TryGetHint(actionName, out inputHintData))
            {
                inputHintData = new InputHintData(handle);
                inputHintData.actionName = actionName;

                inputHintObject.AddHint(inputHintData);
                allHintsData.Add(inputHintData);

                onInputHintActionNameChanged?.Invoke();
            }

            if(inputHintData != null)
            {
                inputHintData.bOverrideHideOption = bOverrideHideOption;
                inputHintData.hintText = hintText;
                inputHintData.orderLayer = orderLayer;
                inputHintData.onAction = onAction;
            }
        }

        bHintsDirty = true;
    }

    public void RemoveHint(object handle, string actionName)
    {
        InputObjectHints inputHintObject;
        if (activeHints.TryGetValue(handle, out inputHintObject))
        {
            if (inputHintObject.RemoveHint(actionName))
            {
                // Removes the hint from the flat list as well, matching by owner and action name.
                for(int i=allHintsData.Count-1;i>=0;i--)
                {
                    var inputHint = allHintsData[i];
                    if(inputHint.handle == handle && inputHint.actionName == actionName)
                    {
                        allHintsData.RemoveAt(i);
                    }
                }

                // Removes owners left with no hints from the dictionary.
                if(inputHintObject.GetHintCount() == 0)
                    activeHints.Remove(handle);

                onInputHintActionNameChanged?.Invoke();
            }
        }

        // Marked dirty even when nothing was removed.
        bHintsDirty = true;
    }

    public void RemoveHints(object handle)
    {
        // Removes every hint of one owner. Unlike RemoveHint, it does not raise
        // onInputHintActionNameChanged.
        if (activeHints.Remove(handle))
        {
            bHintsDirty = true;

            if(allHintsData.Count > 0)
            {
                for(int i=allHintsData.Count-1;i>=0;i--)
                {
                    if(allHintsData[i].handle == handle)
                        allHintsData.RemoveAt(i);
                }
            }
        }
    }

    private void OnRewiredPlayerAssigned(Rewired.Player player)
    {
        this.player = player;
    }

    private void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
        if(playerBasedUI)
        {
            var uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if(uiGameplayCanvas)
            {
                var uiGameplayGameCanvas = uiGameplayCanvas.GetGameCanvas();
                if(uiGameplayGameCanvas)
                {
                    inputHintCanvas = uiGameplayGameCanvas.GetInputHintCanvas();
                }
            }
        }
    }

    public bool ContainsAction(string actionName)
    {
        // Compares the glyphs of the bound inputs rather than action names. Two different actions
        // shown with the same glyph therefore count as a match.
        var glyph = InputGlyphs.GetGlyph(player, actionName);
        for(int i=0;i<validActiveHints.Count;i++)
        {
            if(InputGlyphs.GetGlyph(player, validActiveHints[i].actionName) == glyph)
            {
                return true;
            }
        }

        return false;
    }

    public void HideInputHints(object handle)
    {
        // Each call adds one entry and ShowInputHints removes one, so calls should be paired. Each
        // call sets bHintsDirty, so the change appears at the next rebuild.
        hideInputHintHandles.Add(handle);
        bHintsDirty = true;
    }

    public void ShowInputHints(object handle)
    {
        // List.Remove drops only one matching entry, so a handle hidden twice needs two calls
        // here.
        hideInputHintHandles.Remove(handle);
        bHintsDirty = true;
    }
}
