/*
 * Five selection states for a UI element, Normal being 0.
 */
#region PUBLIC_API
public enum UISelectionState
{
    Normal,
    Highlighted,
    Pressed,
    Selected,
    Disabled,
}
#endregion
