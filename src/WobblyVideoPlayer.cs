/*
 * Plays a video only while a gameplay camera is within visibleDistance, checked every 0.1 seconds,
 * and sets the playback position from the shared network clock so all peers seek to matching
 * positions.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Video;

[DisallowMultipleComponent]
[RequireComponent(typeof(VideoPlayer))]
public class WobblyVideoPlayer : HawkNetworkBehaviour
{
    private const float UpdateInterval = 0.1f;

    [SerializeField]
    private float visibleDistance = 50;

    private VideoPlayer videoPlayer;
    private float time = 0;

    protected override void Awake()
    {
        base.Awake();

        videoPlayer = GetComponent<VideoPlayer>();
    }
    private void Update()
    {
        if (Time.time - time >= UpdateInterval)
        {
            time = Time.time;

            if (videoPlayer)
            {
                bool bVisible = false;

                Vector3 position = transform.position;
                // bVisible ends up true if any camera is within range.
                UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras(x =>
                {
                    bVisible |= Vector3.Distance(position, x.transform.position) <= visibleDistance;
                });

                if (bVisible)
                {
                    videoPlayer.enabled = true;

                    // Time is synced assuming the networkManager is synced
                    float networkSeconds = (float)HawkNetworkManager.DefaultInstance.GetTimestep() / 1000;
                    float videoLength = (float)videoPlayer.length;
                    videoPlayer.time = networkSeconds % videoLength;
                }
                else
                {
                    videoPlayer.enabled = false;
                }
            }
        }
    }
}
