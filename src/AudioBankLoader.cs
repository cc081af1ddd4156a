/*
 * Loads FMOD banks on request rather than automatically. Two inspector lists are used, one for
 * loading-screen banks and one for the rest, and each list is loaded at most once, sample data
 * included. Helpers let callers block on pending loads or poll for them.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.Prefab, false, "Prefabs/Manager/AudioBankLoader", false, true)]
public class AudioBankLoader : UnitySingleton<AudioBankLoader> {
    [BankRef, SerializeField] private List<string> banks;
    [BankRef, SerializeField] private List<string> loadingBanks;

    private bool bActivatedLoading;
    private bool bLoadedLoadingBanks;

    protected override void Awake() {
        base.Awake();
        // Switches off the settings' own bank loading, so only the two lists below decide which
        // banks load and when.
        Settings.Instance.BankLoadType = BankLoadType.None;
    }

    public void LoadLoadingBanks() {
        if (loadingBanks == null) {
            return;
        }

        if (bLoadedLoadingBanks) {
            return;
        }

        foreach (string loadingBank in loadingBanks) {
            RuntimeManager.LoadBank(loadingBank, true);
        }

        bLoadedLoadingBanks = true;
    }

    public void Load() {
        if (banks == null || bActivatedLoading) {
            return;
        }

        // The flag is set before the loop, so a second call returns at once even while the first
        // batch is still loading.
        bActivatedLoading = true;
        foreach (string bank in banks) {
            RuntimeManager.LoadBank(bank, true);
        }
    }

    public void WaitForAllLoads() {
        RuntimeManager.WaitForAllLoads();
    }

    public bool IsLoading() {
        return RuntimeManager.AnyBankLoading();
    }
}
