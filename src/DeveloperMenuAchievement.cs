/*
 * Declares an empty public class deriving from DeveloperMenuBase, adding no members.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuAchievement : DeveloperMenuBase
{
}
