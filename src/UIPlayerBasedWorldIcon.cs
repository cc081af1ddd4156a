/*
 * Places a per-player UI marker over a WorldIcon's scene position. CreateInstance builds the
 * marker under the player's world-icon canvas and subscribes to the icon's sprite changes. It also
 * subscribes to the gameplay camera's pre-cull event, or waits for onGameplayCameraCreated if that
 * camera does not exist yet. On each pre-cull, the marker is shown only for points not behind the
 * camera while the static WorldIconsVisible is true, then moved to the projected position and
 * faded by distance. OnDestroy removes all three subscriptions.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIPlayerBasedWorldIcon : MonoBehaviour
{
	/// <summary>
	/// Shared by every instance, and takes effect at each instance's next pre-cull.
	/// </summary>
	public static bool WorldIconsVisible = true;

	private const float FadeDistance_Min = 10f;
	private const float FadeDistance_Max = 30f;

	[SerializeField] private RectTransform target;
	[SerializeField] private Image image;

	private GameplayCamera gameplayCamera;
	private WorldIcon worldIcon;
	private UIPlayerBasedGameplayWorldIconCanvas worldIconCanvas;
	private RectTransform myRectTransform;

	public static UIPlayerBasedWorldIcon CreateInstance(UIPlayerBasedWorldIcon prefab, UIPlayerBasedGameplayWorldIconCanvas worldCanvas, WorldIcon worldIcon)
	{
		UIPlayerBasedWorldIcon instance = null;
		if (prefab && worldIcon && worldCanvas)
		{
			instance = Instantiate(prefab, worldCanvas.transform, false);
			if(instance)
			{
				instance.SetWorldIcon(worldIcon);
				instance.SetSprite(worldIcon.GetSprite());
				// This second call returns at once because the field is already set.
				instance.SetWorldIcon(worldIcon);
				instance.worldIconCanvas = worldCanvas;

				PlayerController playerController = worldCanvas.GetPlayerController();
				if(playerController)
				{
					instance.gameplayCamera = playerController.GetGameplayCamera();
					if (!instance.gameplayCamera)
					{
						//If not avaliable then listen for it to change
						playerController.onGameplayCameraCreated += instance.OnGameplayCameraCreated;
					}
					else
					{
						instance.OnGameplayCameraAssigned(instance.gameplayCamera);
					}
				}
			}
		}
		return instance;
	}

	private void Awake()
	{
		myRectTransform = GetComponent<RectTransform>();

		if (target)
		{
			target.gameObject.SetActive(false);
		}
	}

	public void SetSprite(Sprite sprite)
	{
		if(image)
		{
			image.sprite = sprite;
		}
	}

	private void SetWorldIcon(WorldIcon worldIcon)
	{
		// Once set, the icon cannot be replaced, so the sprite subscription below is made at most
		// once.
		if (this.worldIcon)
		{
			//DO NOT ALLOW THIS TO CHANGE
			return;
		}

		this.worldIcon = worldIcon;

		if (worldIcon)
		{
			worldIcon.onSpriteChanged += SetSprite;
		}
	}
		
	private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera)
	{
		// Unsubscribing first means this handler runs at most once per instance.
		playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;
		this.gameplayCamera = gameplayCamera;

		OnGameplayCameraAssigned(gameplayCamera);
	}

	private void OnGameplayCameraAssigned(GameplayCamera gameplayCamera)
	{
		if (!gameplayCamera)
		{
			return;
		}
		gameplayCamera.onPreCull += OnGameplayCameraPreCull;
	}

	private void OnGameplayCameraPreCull(GameplayCamera gameplayCamera)
	{
		if(worldIcon && target && myRectTransform && gameplayCamera.GetUICamera())
		{
			Camera camera = gameplayCamera.GetCamera();
			if (camera)
			{
				Vector3 cameraForward = camera.transform.forward;
				Vector3 dirFromAtoB = (worldIcon.transform.position - camera.transform.position);

				Vector3 dirFromAtoB_Normalized = dirFromAtoB.normalized;

				float dotProduct = Vector3.Dot(cameraForward, dirFromAtoB_Normalized);

				// A dot product of zero or more means the point is not behind the camera; a point
				// behind it would otherwise project to a mirrored screen position.
				target.gameObject.SetActive(dotProduct >= 0f && WorldIconsVisible);
				if(target.gameObject.activeSelf)
				{
					Vector3 imageWorldPosition = worldIcon.transform.position;
					Vector2 imageScreenPosition = camera.WorldToScreenPoint(imageWorldPosition);

					Vector2 localPoint;
					if (RectTransformUtility.ScreenPointToLocalPointInRectangle(gameplayCamera.GetCanvasRectTransform(), imageScreenPosition, camera, out localPoint))
					{
						myRectTransform.anchoredPosition = localPoint;
					}

					//Handle alpha
					{
						float dist = dirFromAtoB.magnitude;
						float desiredAlpha = 1f;
						if (dist <= FadeDistance_Max)
						{
							// Alpha rises linearly from 0 at 10 units to 1 at 30 units, so 20
							// units gives (20 - 10) / 20 = 0.5, and anything beyond 30 units keeps
							// 1. Below 10 units the result drops under zero, for example -0.25 at
							// 5 units.
							desiredAlpha = (dist - FadeDistance_Min) / (FadeDistance_Max - FadeDistance_Min);
						}

						if (image)
						{
							Color col = image.color;
							col.a = desiredAlpha;
							image.color = col;
						}
					}
				}
			}
		}
	}

	private void OnDestroy()
	{
		if(worldIcon)
		{
			worldIcon.onSpriteChanged -= SetSprite;
		}
		if (gameplayCamera)
		{
			gameplayCamera.onPreCull -= OnGameplayCameraPreCull;
		}
		if (worldIconCanvas)
		{
			PlayerController playerController = worldIconCanvas.GetPlayerController();
			if (playerController)
			{
				playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;
			}
		}
	}

	public WorldIcon GetWorldIcon()
	{
		return worldIcon;
	}
}
