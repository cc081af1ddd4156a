/*
 * An empty DeveloperMenuBase subclass; it adds no fields or methods.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuAllMissions : DeveloperMenuBase
{
}
