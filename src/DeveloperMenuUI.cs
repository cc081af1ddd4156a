/*
 * A DeveloperMenuBase subclass whose only member is a private flag that starts true.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuUI : DeveloperMenuBase
{
    private bool bMinimapVisible = true;
}
