/*
 * A DeveloperMenuBase subclass with an empty body and no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuTeleport : DeveloperMenuBase
{
}
