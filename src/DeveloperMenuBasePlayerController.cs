/*
 * Abstract DeveloperMenuBase subclass with no members, extended by DeveloperMenuPlayerController.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public abstract class DeveloperMenuBasePlayerController : DeveloperMenuBase
{
    
}
