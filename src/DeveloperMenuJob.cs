/*
 * Declares a public class deriving from DeveloperMenuBase with an empty body.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuJob : DeveloperMenuBase
{
}
