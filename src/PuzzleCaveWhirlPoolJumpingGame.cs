/*
 * On the server only, slides each group's kinematic bodies in a loop along the straight line from
 * its start point to its end point. The bodies in a group are spaced evenly, and one shared phase
 * per group advances every physics step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PuzzleCaveWhirlPoolJumpingGameData
{
    public Rigidbody[] kinematicBodies;
    public Transform startPoint;
    public Transform endPoint;
    public float speed = 1;
}

public class PuzzleCaveWhirlPoolJumpingGame : MonoBehaviour
{
    [SerializeField]
    PuzzleCaveWhirlPoolJumpingGameData[] datas;

    private void Start()
    {
        if (HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            StartCoroutine(ServerGameUpdate());
        }
    }

    IEnumerator ServerGameUpdate()
    {
        // One phase per group, kept between 0 and just under 1 across steps.
        float[] lerps = new float[datas.Length];

        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        while (true)
        {
            yield return fixedUpdate;

            float delta = Time.fixedDeltaTime;

            for (int dataIndex = 0; dataIndex < datas.Length; dataIndex++)
            {
                PuzzleCaveWhirlPoolJumpingGameData data = datas[dataIndex];
                float offset = 1 / (float)data.kinematicBodies.Length;

                float lerp = lerps[dataIndex];
                Vector3 start = data.startPoint.position;
                Vector3 end = data.endPoint.position;
                // Dividing by the path length turns speed into world units per second: a 10-unit
                // path at speed 1 takes 10 seconds per cycle. The endpoints are read each step, so
                // moving them reshapes the path live.
                float inversePathLength = 1 / (start - end).magnitude;
                for (int i = 0; i < data.kinematicBodies.Length; i++)
                {
                    Rigidbody body = data.kinematicBodies[i];

                    // Each body sits a further 1/n along the path; with 4 bodies and phase 0.9,
                    // body 0 gets 1.15, which wraps to 0.15.
                    float bodyLerp = lerp + offset * (i + 1);
                    while (bodyLerp >= 1)
                    {
                        bodyLerp %= 1;
                    }
                    body.MovePosition(Vector3.Lerp(start, end, bodyLerp));
                }

                lerp += delta * data.speed * inversePathLength;

                while (lerp >= 1)
                {
                    lerp %= 1;
                }
                lerps[dataIndex] = lerp;
            }
        }
    }

}
