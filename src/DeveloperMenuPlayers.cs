/*
 * Declares a public DeveloperMenuBase subclass whose body holds no members.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuPlayers : DeveloperMenuBase
{
} //class
