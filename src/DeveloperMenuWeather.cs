/*
 * Declares a public class deriving from DeveloperMenuBase that stays empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuWeather : DeveloperMenuBase
{
}
