/*
 * Main menu panel with no behaviour beyond what UIMainMenuElement gives it.
 */
using UnityEngine;

public class UIArcadeLobby : UIMainMenuElement
{
}
