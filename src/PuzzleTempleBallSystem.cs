using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Server-side spawner for boulder tracks behind a door: while the door is open a new track spawns
/// every spawnTimeSeconds; while closed exactly one waits paused at the start.
/// </summary>
public class PuzzleTempleBallSystem : HawkNetworkBehaviour {
    [SerializeField]
    private PuzzleTempleBallTrack ballTrackPrefab;

    [SerializeField]
    private float spawnTimeSeconds = 4f;

    [SerializeField]
    private GameObject doorGameObject;

    [SerializeField]
    private bool bIsDoorOpen;

    private float lastSpawnTime;
    private float timeOffset;

    private List<PuzzleTempleBallTrack> spawnedTracks = new List<PuzzleTempleBallTrack>();
    private int pendingSpawns;
    
    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        lastSpawnTime = Time.time;
        SetDoorOpen(bIsDoorOpen);
        // Spawns the first ball immediately so one is ready whether the door starts open or
        // closed.
        SpawnPuzzleBall();
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        
        // Cleanup existing balls on destroy
        if (networkObject != null && networkObject.IsServer()) {
            // Iterates backwards because destroying a track can fire OnBallTrackDestroyed, which
            // removes it from the list.
            for (int i = spawnedTracks.Count - 1; i >= 0; i--) {
                PuzzleTempleBallTrack ballTrack = spawnedTracks[i];
                if (ballTrack) {
                    ballTrack.networkObject.Destroy();
                }
            }   
        }
    }

    private void Update() {
        if (networkObject == null || !networkObject.IsServer()) {
            return;
        }
        
        if (bIsDoorOpen) {
            // Spawn after time offset.
            if (Time.time - lastSpawnTime >= spawnTimeSeconds) {
                lastSpawnTime = Time.time;
                SpawnPuzzleBall();
            }
        } else {
            // Always pre-spawn the ball for when the door is opened
            /*
             * The original Temple had the next ball start spawning during the puzzle once the door was opened.
             * As a result of the spawn system refactor, we'll intentionally break this.
             * Pre-spawning a ball isn't as consistent as starting the timer when going into the final room,
             * but it feels a lot nicer of an experience in testing, at the cost of once in a blue moon you'll
             * get stuck pausing for a new ball to perculate through the spaghetti!
             */
            if (spawnedTracks.Count == 0 && pendingSpawns == 0) {
                // Count drops back to 0 only through OnBallTrackDestroyed, so a replacement
                // appears after the waiting ball's track is destroyed.
                SpawnPuzzleBall();
            }
        }
    }

    private void SpawnPuzzleBall() {
        if (networkObject == null || !networkObject.IsServer()) {
            return;
        }

        if (!ballTrackPrefab) {
            return;
        }
        
        pendingSpawns++;
        NetworkPrefab.SpawnNetworkPrefab(ballTrackPrefab.gameObject, x => {
            pendingSpawns--;
            if (x is PuzzleTempleBallTrack ballTrack) {
                // The spawn is asynchronous; if this system was destroyed meanwhile, the new track
                // would have no owner to clean it up.
                if (gameObject) {
                    ballTrack.networkObject.onDestroy.AddCallback(OnBallTrackDestroyed);

                    spawnedTracks.Add(ballTrack);

                    // Uses the door state at spawn completion, not at request time.
                    if (bIsDoorOpen) {
                        ballTrack.ResumeBall();
                    }
                    else {
                        ballTrack.PauseBallAtStart();   
                    }   
                }
                else {
                    // Just a safe guard
                    ballTrack.networkObject.Destroy();
                }
            }
        }, position: null, rotation: null);
    }

    public void SetDoorOpen(bool bOpen) {
        if (networkObject == null || !networkObject.IsServer()) {
            return;
        }

        bIsDoorOpen = bOpen;

        if (doorGameObject) {
            doorGameObject.SetActive(!bOpen);   
        }

        // Closing stores how far into the interval the timer was; opening rewinds lastSpawnTime
        // by that amount. E.g. closed 3s after a spawn with 4s interval, the next ball comes 1s
        // after reopening.
        if (!bOpen) {
            // Capture current time so it can be restored later when door is re-opened.
            timeOffset = Time.time - lastSpawnTime;
        } else {
            lastSpawnTime = Time.time - timeOffset;
            // timeOffset is overwritten here and is recomputed on the next close before it is read
            // again.
            timeOffset = Time.time;
        }
        
        for (int i = 0; i < spawnedTracks.Count; i++) {
            PuzzleTempleBallTrack ballTrack = spawnedTracks[i];
            if (ballTrack) {
                if (bOpen) {
                    ballTrack.ResumeBall();
                }
                else {
                    ballTrack.PauseBallAtStart();
                }   
            }
        }
    }

    /// <summary>
    /// Keeps spawnedTracks to live tracks so the closed-door pre-spawn check and cleanup stay
    /// correct.
    /// </summary>
    private void OnBallTrackDestroyed(HawkNetworkObject networkObject) {
        if (networkObject.GetNetworkBehaviour() is PuzzleTempleBallTrack ballTrack) {
            spawnedTracks.Remove(ballTrack);   
        }
    }
}
