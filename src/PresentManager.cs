/*
 * Tracks the presents currently assigned, tells each local player whether a present is unlocked
 * for them, and counts unlocked presents against a serialized list of present Guids. Presents join
 * through Assign and leave through Unassign; UnlockSavedPresents and ServerLockAllSpawnedPresents
 * apply one player's state to every assigned present. Minimap icons under this object are hidden
 * on Awake and switched on or off together.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

[DisallowMultipleComponent]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, true)]
public class PresentManager : UnitySingleton<PresentManager> {
    [SerializeField] int allPresentsCount;
    [SerializeField] List<string> presentsGUIDs;
    [SerializeField] Sprite presentIconSprite;

    private List<Present> presents = new List<Present>();
    private List<Guid> presentsGUIDsData = new List<Guid>();
    bool bShowAllPresentsOnMinimap;

    protected override void Awake() {
        base.Awake();

        // Hides every minimap icon under this object at start.
        SetShowAllPresentsOnMinimap(false);

        if (presentsGUIDs != null) {
            for (int i = 0; i < presentsGUIDs.Count; i++) {
                // Guid.Parse throws on a malformed string, so every serialized entry must be a
                // valid Guid.
                presentsGUIDsData.Add(Guid.Parse(presentsGUIDs[i]));
            }
        }
    }

    public void Assign(Present present) {
        // A present that is already assigned is ignored, so its initial locked or unlocked state
        // is sent only on the first assignment.
        if (!presents.Contains(present)) {
            presents.Add(present);

            // Each local player with an unlocker gets this present's state right away; players
            // without an unlocker are skipped.
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(x =>
            {
                if (x.IsLocal()) {
                    var unlocker = x.GetPlayerControllerUnlocker();
                    if (unlocker) {
                        if (unlocker.IsPresentUnlocked(present)) {
                            present.ClientUnlocked(x);
                        }
                        else {
                            present.ClientLocked(x);
                        }
                    }
                }
            });
        }
    }
    public void Unassign(Present present) {
        presents.Remove(present);
    }

    public void UnlockSavedPresents(PlayerController playerController) {
        if (playerController != null) {
            if (playerController.IsLocal()) {
                var unlocker = playerController.GetPlayerControllerUnlocker();
                if (!unlocker) {
                    return;
                }
                // Only unlocks; presents not in the player's unlocked set are left as they are.
                foreach (var present in presents) {
                    if (unlocker.IsPresentUnlocked(present)) {
                        present.ClientUnlocked(playerController);
                    }
                }
            }
        }
    }
    public void ServerLockAllSpawnedPresents(PlayerController playerController) {
        foreach (var present in presents) {
            present.LockPresent(playerController);
        }
    }

    public void SetShowAllPresentsOnMinimap(bool bShow) {
        // Passing true includes inactive icons, so icons hidden earlier can be switched back on.
        var icons = GetComponentsInChildren<MinimapIcon>(true);
        foreach (var icon in icons) {
            if (!icon) {
                continue;
            }
            icon.gameObject.SetActive(bShow);
        }

        bShowAllPresentsOnMinimap = bShow;
    }

    public int GetUnlockedPresentCount(List<Guid> unlocked) {
        int unlockedCount = 0;
        if ((unlocked != null) && (presentsGUIDs != null)) {
            // Counts entries of the given list that appear in the parsed Guids, so a repeated Guid
            // counts each time: unlocked [A, A, B] against a list holding only A gives 2.
            for (int i = 0; i < unlocked.Count; i++) {

                if (presentsGUIDsData.Contains(unlocked[i])) {
                    unlockedCount++;
                }
            }

        }
        return unlockedCount;
    }
    public int GetAllPresentCount() {
        // Comes from the serialized field and is not derived from the length of presentsGUIDs.
        return allPresentsCount;
    }
    public bool IsShowingAllPresentsOnMinimap() {
        return bShowAllPresentsOnMinimap;
    }
}
