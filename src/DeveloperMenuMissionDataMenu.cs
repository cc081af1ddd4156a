/*
 * Public DeveloperMenuBase subclass declared with no fields, properties or methods.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuMissionDataMenu : DeveloperMenuBase
{
}
