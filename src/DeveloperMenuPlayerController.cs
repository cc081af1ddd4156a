/*
 * Empty class deriving from DeveloperMenuBasePlayerController, and through it DeveloperMenuBase.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class DeveloperMenuPlayerController : DeveloperMenuBasePlayerController
{
}
