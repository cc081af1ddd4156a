/*
 * Timer element that only holds a serialized legacy UI Text reference.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGamemodeUtilsTimer : UIPlayerBasedElement
{
    [SerializeField]
    private Text text;
}
