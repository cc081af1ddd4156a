/*
 * Declares an empty PlayerController subclass that adds no behavior of its own.
 */
using UnityEngine;

using HawkNetworking;
using UnityEngine.SceneManagement;
using Steamworks;


public class ArcadeLobbyPlayerController : PlayerController
{
}
