/*
 * Imports Rewired and Unity UI, then declares an empty DeveloperMenuBase subclass.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuPet : DeveloperMenuBase
{
}
