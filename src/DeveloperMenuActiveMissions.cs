/*
 * Declares a public class derived from DeveloperMenuBase that has no members.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuActiveMissions : DeveloperMenuBase
{
}
