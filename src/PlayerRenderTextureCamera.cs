/*
 * Renders a 256×256 portrait of the parent player character into a texture whenever that
 * character's clothes change. The camera is disabled, so it never renders on its own; a coroutine
 * waits one second, swaps scene lighting for this component's own lights, calls Render once and
 * then restores everything. Around that render, global pre-cull and post-render hooks move every
 * player's customized model to a hidden layer and the owning player to a visible layer, then put
 * each back on its own layer. Show and Hide only maintain a list of distinct handle objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Renders out a texture the character customizations
/// </summary>
[DisallowMultipleComponent]
[RequireComponent (typeof(Camera))]
public class PlayerRenderTextureCamera : MonoBehaviour
{
    [SerializeField]
    private Light[] lights;

    private PlayerCharacter playerCharacter;
    private new Camera camera;
    private RenderTexture renderTexture;
    private LayerMask invisibleLayer;
    private LayerMask visibleLayer;
    private List<object> handles = new List<object>();
    private FieldInfo canvasHackField;
    private object canvasHackObject;

    private void Awake()
    {
        renderTexture = new RenderTexture(256, 256, 10, RenderTextureFormat.ARGB32);

        camera = GetComponent<Camera>();
        // Disabling the camera after pointing it at the texture means it draws only when
        // RenderNextFrame calls Render explicitly.
        camera.targetTexture = renderTexture;
        camera.enabled = false;

        playerCharacter = GetComponentInParent<PlayerCharacter>();

        // Reflection reads a static non-public Canvas field once here, and the field is read and
        // written around the manual render below.
        canvasHackField = typeof(Canvas).GetField("willRenderCanvases", BindingFlags.Static | BindingFlags.NonPublic);

        if (playerCharacter)
        {
            // NameToLayer returns an int layer index, which is stored in the LayerMask fields and
            // later passed to SetLayer. These layers are only looked up when a parent
            // PlayerCharacter exists.
            invisibleLayer = LayerMask.NameToLayer("Invisible");
            visibleLayer = LayerMask.NameToLayer("Visible");
        }

        if (lights != null)
        {
            for (int i = 0; i < lights.Length; i++)
            {
                // The portrait lights start off and are switched on only for the duration of the
                // manual render.
                lights[i].enabled = false;
            }
        }
    }

    private void Start()
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetComponent<CharacterCustomize>();
            if (characterCustomize)
            {
                // Subscribing and then calling the handler directly produces an initial portrait
                // as well as one after every later clothing change.
                characterCustomize.onClothesChanged += OnClothesChanged;
                OnClothesChanged(characterCustomize);
            }
        }
    }

    private void OnClothesChanged(CharacterCustomize characterCustomize)
    {
        // Each change starts its own coroutine, so several rapid changes each trigger a separate
        // render after their own delay.
        StartCoroutine(RenderNextFrame(characterCustomize));
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            // Release frees the texture's GPU memory when the component is destroyed.
            renderTexture.Release();
        }
    }

    private IEnumerator RenderNextFrame(CharacterCustomize characterCustomize)
    {
        // Waits one second of scaled game time before rendering.
        yield return new WaitForSeconds(1.0f);

        if (camera)
        {
            DayNightCycle dayNightCycle = DayNightCycle.Instance;
            if (dayNightCycle)
            {
                // Scene lights from the day/night cycle are turned off so that only the lights in
                // the array illuminate the portrait; both switches are reversed after Render.
                dayNightCycle.SetLightsEnabled(false);
            }

            if (lights != null)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i].enabled = true;
                }
            }

            CharacterFace charFace = characterCustomize.GetComponent<CharacterFace>();
            if(charFace)
            {
                // The face is set to expression index 0 and the render cutoff to 0 so that the
                // portrait is drawn with these fixed values.
                charFace.SetExpressionIndex(0);
            }

            characterCustomize.SetCurrentRenderCutOff(0.0f);

            // HACKERY!!!! you cant render canvases using Camera.Render(), so this fools the canvas into thinking we are rendering them
            canvasHackObject = canvasHackField.GetValue(null);
            // The saved value is put back right after Render, so the change lasts only for this
            // one draw.
            canvasHackField.SetValue(null, null);
            camera.Render();
            canvasHackField.SetValue(null, canvasHackObject);

            if (dayNightCycle)
            {
                dayNightCycle.SetLightsEnabled(true);
            }

            if (lights != null)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i].enabled = false;
                }
            }
        }
    }

    private void OnEnable()
    {
        // These static Camera events fire for every camera in the scene, so the handlers below
        // filter for this component's camera.
        Camera.onPreCull += OnCameraPreCull;
        Camera.onPostRender += OnCameraPostRender;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= OnCameraPreCull;
        Camera.onPostRender -= OnCameraPostRender;
    }

    private void OnCameraPreCull(Camera cam)
    {
        // Any other camera returns at once, so normal gameplay views keep their layers.
        if (cam != camera || !camera)
        {
            return;
        }

        // Every player's model is hidden first and the owner is shown afterwards, so only the
        // owner is on the Visible layer for this render even though it is also in the list.
        List<PlayerCharacter> playerCharacters = GameInstance.Instance.GetPlayerCharacters();
        for (int i = 0; i < playerCharacters.Count; i++)
        {
            HidePlayer(playerCharacters[i]);
        }

        ShowPlayer(playerCharacter);
    }

    private void OnCameraPostRender(Camera cam)
    {
        if (cam != camera || !camera)
        {
            return;
        }

        // Restores each player's model to its own GameObject layer, which undoes both the hide and
        // the show from pre-cull.
        List<PlayerCharacter> playerCharacters = GameInstance.Instance.GetPlayerCharacters();
        for (int i = 0; i < playerCharacters.Count; i++)
        {
            DefaultPlayer(playerCharacters[i]);
        }
    }

    private void ShowPlayer(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                characterCustomize.SetLayer(visibleLayer);
            }
        }
    }

    private void HidePlayer(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                characterCustomize.SetLayer(invisibleLayer);
            }
        }
    }

    private void DefaultPlayer(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                characterCustomize.SetLayer(playerCharacter.gameObject.layer);
            }
        }
    }

	public void Show(object handle)
	{
		// Duplicates are ignored, so a handle is stored at most once and a single Hide removes it.
		if (handles.Contains (handle)) 
        {
			return;
		}

		handles.Add (handle);
	}

	public void Hide(object handle)
	{
		handles.Remove (handle);
	}

    public RenderTexture GetRenderTexture()
    {
        return renderTexture;
    }
}
