/*
 * Modal prompt that builds one button per PromptButtonAction under a horizontal layout. It links
 * the buttons' left and right navigation into a loop and makes the first one selected. Every
 * button hides the prompt when clicked. Show turns gameplay input off and shows the cursor; Hide
 * restores the earlier selection, turns input back on and hides the cursor. Buttons from the
 * previous call are destroyed before new ones are built.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UIPlayerBasedPromptBasicPrompt : UIPlayerBasedElement
{
    [SerializeField] private Text titleText;
    [SerializeField] private Text descriptionText;
    [SerializeField] private GameObject promptButton;
    [SerializeField] private HorizontalLayoutGroup buttonLayout;
    
    private GameObject previousSelected;

    protected override void Awake()
    {
        base.Awake();
    }

    public void ShowPrompt(string title, string description, params PromptButtonAction[] actions)
    {
        // Missing references or a null actions array return without showing; an empty array shows
        // the prompt with no buttons.
        if (promptButton == null || buttonLayout == null || actions == null) return;

        DeletePrevious();

        if (titleText)
        {
            titleText.text = title;
        }
        if (descriptionText)
        {
            descriptionText.text = description;
        }
        // Saved so that Hide can return selection to whatever was selected before the prompt
        // opened.
        previousSelected = GetSelected();

        Button previousButton = null;
        Button firstButton = null;

        for (int i = 0; i < actions.Length; i++)
        {
            GameObject promptButtonInstance = GameObject.Instantiate(promptButton, buttonLayout.transform, false);
            if (promptButtonInstance)
            {
                Button promptSelectable = promptButtonInstance.GetComponentInChildren<Button>();
                if (promptSelectable)
                {
                    PromptButtonAction action = actions[i];
                    action.InitalizeButton(promptButtonInstance, promptSelectable);
                    buttons.Add(promptButtonInstance);
                    // Every button closes the prompt when clicked.
                    promptSelectable.onClick.AddListener(Hide);

                    if (firstButton == null)
                    {
                        firstButton = promptSelectable;
                    }

                    Navigation promptSelectableNavigation = promptSelectable.navigation;
                    // Links each button back to the previous one; the first button gets null here,
                    // and that is corrected after the loop.
                    promptSelectableNavigation.selectOnLeft = previousButton;
                    promptSelectable.navigation = promptSelectableNavigation;

                    if (previousButton)
                    {
                        Navigation previousButtonNavigation = previousButton.navigation;
                        previousButtonNavigation.selectOnRight = promptSelectable;
                        previousButton.navigation = previousButtonNavigation;
                    }

                    previousButton = promptSelectable;
                }
            }
        }

        // Closes the loop. For buttons A, B, C, A's left becomes C and C's right becomes A; with
        // one button, it links to itself on both sides.
        if (firstButton && previousButton)
        {
            Navigation firstNavigation = firstButton.navigation;
            firstNavigation.selectOnLeft = previousButton;
            firstButton.navigation = firstNavigation;

            Navigation prevNavigation = previousButton.navigation;
            prevNavigation.selectOnRight = firstButton;
            previousButton.navigation = prevNavigation;

            SetFirstSelected(firstButton.gameObject, false);
        }

        Show();
    }


    public override void Hide()
    {
        base.Hide();
        SetSelected(previousSelected);
        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    public void HidePrompt()
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();
        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    /// <summary>
    /// Destroys the instances from the last ShowPrompt and empties the list for the new set.
    /// </summary>
    private void DeletePrevious()
    {
        foreach (GameObject button in buttons)
        {
            Destroy(button);
        }
        buttons.Clear();
    }

    /// <summary>
    /// Button instances created by the most recent ShowPrompt.
    /// </summary>
    private List<GameObject> buttons = new List<GameObject>();
}
