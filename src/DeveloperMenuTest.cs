/*
 * Declares an empty class deriving from DeveloperMenuBase, with no members.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuTest : DeveloperMenuBase
{
}
