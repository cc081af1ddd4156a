/*
 * Declares a DeveloperMenuBase subclass that has no members of its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuMain : DeveloperMenuBase
{
}
