/*
 * Drives the main menu panel. Awake destroys the objects listed for release, hides madeInUnity,
 * listens to the developer IP field, and confines and shows the cursor. Start shows the early
 * access prompt once per run, Update keeps something selected, and LateUpdate hides the content
 * while the sign-in prompt is up. The button handlers open the play canvas or options, quit, or
 * open a web overlay.
 */
using HawkNetworking;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UIMainMenu : UIMainMenuElement
{
    /// <summary>
    /// Static, so it outlives this instance: reloading the menu does not show the prompt again.
    /// </summary>
    static private bool bEarlyAccessShown = false;

    [SerializeField]
    private GameObject content;

    [SerializeField]
    private GameObject[] destroyOnRelease;

    [SerializeField]
    private GameObject quitButton;

    [SerializeField]
    private GameObject merchButton;

    [SerializeField]
    private InputField ipInputDev;

    [SerializeField]
    private GameObject madeInUnity;

    protected override void Awake()
    {
        base.Awake();

        HandleBuilds();

        if (madeInUnity)
        {
            madeInUnity.SetActive(false);
        }

        if (ipInputDev)
        {
            ipInputDev.onValueChanged.AddListener(OnIpChanged);
        }

        Cursor.lockState = CursorLockMode.Confined;
        Cursor.visible = true;
    }

    protected override void Start()
    {
        base.Start();

        if (!bEarlyAccessShown)
        {
            bEarlyAccessShown = true;
            UnitySingleton<UIPromptsCanvas>.Instance.ShowEarlyAccessPrompt(this);
        }
    }

    protected void OnDestroy()
    {
        if(UnitySingleton<UIPromptsCanvas>.InstanceExists)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.HideEarlyAccessPrompt(false);
        }
    }

    private void HandleBuilds()
    {

        // Runs on every Awake and destroys each listed object.
        for (int i = 0; i < destroyOnRelease.Length; ++i)
        {
            Destroy(destroyOnRelease[i]);
        }
    }

    private void Update()
    {
        GameObject selected = GetSelected();
        // Falls back to the first selectable whenever the selection is lost or its object has gone
        // inactive, so controller input keeps a target.
        if (selected == null || !selected.activeInHierarchy)
        {
            SetFirstSelected();
        }
    }

    private void LateUpdate()
    {
        if (content)
        {
            // Checked every frame, so the content reappears as soon as the sign-in prompt closes.
            content.SetActive(!UnitySingleton<UIPromptsCanvas>.Instance.IsShowingSignInPrompt());
        }
    }

    public override void Show()
    {
        base.Show();

        // The play canvas stays non-interactable until OnPlayButtonClicked enables it.
        UnitySingleton<UIPlayCanvas>.Instance?.SetInteractable(false);

        GetMainMenuCamera()?.GoToMain();
    }

    public void OnPlayButtonClicked()
    {
        if (gameObject.activeInHierarchy)
        {
            UnitySingleton<UIPlayCanvas>.Instance?.SetInteractable(true);
            UnitySingleton<UIPlayCanvas>.Instance?.Show();
        }
    }

    public void OnCustomizeButtonClicked()
    {
    }

    public void OnOptionsButtonClicked()
    {
        UnitySingleton<UIOptionsCanvas>.Instance?.Show(this);
    }

    public void OnLocalJoinButtonClicked()
    {
    }

    /// <summary>
    /// Splits at the first colon: "host:7777" sets address "host" and port 7777, and text with no
    /// colon sets port 0. A port that isn't a valid ushort, such as "70000", leaves the port
    /// unchanged.
    /// </summary>
    public void OnIpChanged(string ipAddress)
    {
        int portIndex = ipAddress.IndexOf(":");
        if (portIndex == -1)
        {
            WobblyNetworkManager.Instance?.SetIpAddress(ipAddress);
            WobblyNetworkManager.Instance?.SetPort(0);
        }
        else
        {
            string ipAddressValue = ipAddress.Substring(0, portIndex);
            string portValue = ipAddress.Substring(portIndex + 1);
            WobblyNetworkManager.Instance?.SetIpAddress(ipAddressValue);

            ushort portValueAsUshort;
            if (ushort.TryParse(portValue, out portValueAsUshort))
            {
                WobblyNetworkManager.Instance?.SetPort(portValueAsUshort);
            }
        }
    }

    public void OnQuitButtonClicked()
    {
        Application.Quit();
    }

    public void OnMerchButtonClicked()
    {
        Steamworks.SteamFriends.OpenWebOverlay("https://store.example/", false);
    }
}
