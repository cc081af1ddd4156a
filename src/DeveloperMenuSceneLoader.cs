/*
 * Public class derived from DeveloperMenuBase that declares nothing of its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuSceneLoader : DeveloperMenuBase
{
}
