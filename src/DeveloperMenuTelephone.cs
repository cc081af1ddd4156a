/*
 * Declares an empty public subclass of the abstract DeveloperMenuBase type.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuTelephone : DeveloperMenuBase
{
}
