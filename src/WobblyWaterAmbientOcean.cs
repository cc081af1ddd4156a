/*
 * Drives a 2D ocean-lapping ambience from a baked top-down depth texture. Each frame it samples
 * eight points on a 10-unit ring around every gameplay camera that isn't in a tunnel, and takes
 * the nearest point with non-zero depth within 30 units. When one is found, the FMOD event is
 * created on demand and its OceanDistance parameter is set to that distance. Otherwise the event
 * is stopped with fade-out and released. The baked texture, matrix and clip planes are serialized
 * but hidden, and getters expose the bake settings.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.ExistsInScene, true, "", false, true)]
public class WobblyWaterAmbientOcean : UnitySingleton<WobblyWaterAmbientOcean>
{
    #region Variables
    /// <summary>
    /// Settings
    /// </summary>
    [SerializeField]
    private int textureSize = 1024;
    [SerializeField]
    private float orthoSize = 1000.0f;
    [SerializeField]
    private float height = 1000.0f;
    [SerializeField]
    private float distance = 2000.0f;

    /// <summary>
    /// Baked variables
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private Texture2D bakedTexture;
    [SerializeField]
    [HideInInspector]
    private Matrix4x4 vpMatrix;
    [SerializeField]
    [HideInInspector]
    private float nearClipPlaneBaked;
    [SerializeField]
    [HideInInspector]
    private float farClipPlaneBaked;

    /// <summary>
    /// Ocean sound
    /// </summary>
    private static readonly Vector3[] SamplePointOffsets =
    {
        Quaternion.AngleAxis(0f, Vector3.up) * Vector3.forward * 10f,
        Quaternion.AngleAxis(45f, Vector3.up) * Vector3.forward * 10f,
        Quaternion.AngleAxis(90f, Vector3.up) * Vector3.forward * 10f,
        Quaternion.AngleAxis(135f, Vector3.up) * Vector3.forward * 10f,
        Quaternion.AngleAxis(180f, Vector3.up) * Vector3.forward * 10f,
        Quaternion.AngleAxis(225f, Vector3.up) * Vector3.forward * 10f,
        Quaternion.AngleAxis(270f, Vector3.up) * Vector3.forward * 10f,
        Quaternion.AngleAxis(315f, Vector3.up) * Vector3.forward * 10f,
    };

    private const float MaxDistance = 10.0f;
    private const float MaxHearDistance = 30.0f;
    private EventInstance oceanInstance;
    private const string OceanEvent = "event:/Ambience/Amb_2D_Water_Lapping_Ocean";
    /// <summary>
    /// Cached in Start so Update can set the parameter by ID instead of by name.
    /// </summary>
    private PARAMETER_ID parameterid_OceanDistance;
    #endregion

    #region Public Functions
    /// <summary>
    /// Standard Unity Functions
    /// </summary>
    private void Start()
    {
        EventDescription eventDescription = RuntimeManager.GetEventDescription(OceanEvent);
        eventDescription.getParameterDescriptionByName("OceanDistance", out var parameterDescription);
        parameterid_OceanDistance = parameterDescription.id;
    }

    private void OnDestroy()
    {
        if (oceanInstance.isValid())
        {
            oceanInstance.stop(STOP_MODE.ALLOWFADEOUT);
            oceanInstance.release();
            // clearHandle makes isValid return false, which is how Update knows to create a fresh
            // instance later.
            oceanInstance.clearHandle();
        }
    }

    private void Update()
    {
        // Nothing plays until a depth texture has been baked.
        if (!bakedTexture)
        {
            return;
        }
        
        var gamePlayCameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
        float closestDepthSample = 0.0f;
        // Starting at MaxHearDistance means only samples closer than 30 units can win. If
        // closestDepthSample stays 0, none did.
        float closestDistance = MaxHearDistance;
        for (int i = 0; i < gamePlayCameras.Count; ++i)
        {
            GameplayCamera gameplayCamera = gamePlayCameras[i];
            if (gameplayCamera.GetGameplayCameraTunnel().IsInTunnel())
            {
                continue;
            }
            Vector3 position = gameplayCamera.transform.position;
            for (int j = 0; j < SamplePointOffsets.Length; ++j)
            {
                float depth = SampleDepth(position + SamplePointOffsets[j], out Vector3 sampledPosition);
                // A depth of 0 marks a point outside the texture, or one whose red channel reads
                // 0.
                if (depth != 0)
                {
                    // Distance is measured in 3D from the camera to the reconstructed sample
                    // position, including its height.
                    var toSample = position - sampledPosition;
                    var sampleDistance = toSample.magnitude;

                    if (sampleDistance < closestDistance)
                    {
                        closestDistance = sampleDistance;
                        closestDepthSample = depth;
                    }
                }
            }
        }

        if (closestDepthSample > 0)
        {
            if (!oceanInstance.isValid())
            {
                oceanInstance = RuntimeManager.CreateInstance(OceanEvent);
                oceanInstance.start();
            }

            oceanInstance.setParameterByID(parameterid_OceanDistance, closestDistance);
        }
        else
        {
            if (oceanInstance.isValid())
            {
                oceanInstance.stop(STOP_MODE.ALLOWFADEOUT);
                oceanInstance.release();
                oceanInstance.clearHandle();
            }
        }
    }

    private float SampleDepth(Vector3 worldPosition, out Vector3 sampledPosition)
    {
        // Samples are taken on the y = 0 plane, so only the x and z of each camera offset matter.
        worldPosition.y = 0;
        sampledPosition = worldPosition;
        
        Vector4 projectedPosition = vpMatrix.MultiplyPoint(worldPosition);
        
        if (projectedPosition.w == -1)
        {
            return 0;
        }
        
        // Maps projected coordinates from -1..1 to pixels. With textureSize 1024, x 0 becomes 512
        // and x 1 becomes 1024, which the bounds check then rejects.
        projectedPosition.x = (projectedPosition.x + 1) * 0.5f * textureSize;
        projectedPosition.y = (projectedPosition.y + 1) * 0.5f * textureSize;
        
        var floatPosition = new Vector2(projectedPosition.x, projectedPosition.y);
        var texturePosition = new Vector2Int((int) floatPosition.x, (int) floatPosition.y);

        if (texturePosition.x < 0 || texturePosition.x >= textureSize || texturePosition.y < 0 ||
            texturePosition.y >= textureSize)
        {
            return 0;
        }

        float depthValue = bakedTexture.GetPixel(texturePosition.x, texturePosition.y).r;
        // The red channel is a 0..1 fraction of the baked far clip distance.
        float worldSpaceDepth = farClipPlaneBaked * depthValue;

        // Rebuilds a height as bake height minus depth, then negates it. With height 1000,
        // farClipPlaneBaked 2000 and red 0.5, depth is 1000, so y becomes 0 and stays 0.
        worldPosition.y = height;
        worldPosition += Vector3.down * worldSpaceDepth;
        worldPosition.y = -worldPosition.y;
        
        sampledPosition = worldPosition;
        
        return depthValue;
    }
    
    /// <summary>
    /// When selected in play mode, draws the eight sample spheres around every camera, including
    /// cameras in tunnels that Update skips.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (Application.isPlaying)
        {
            var gamePlayCameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
            Gizmos.color = Color.yellow;
            for (int i = 0; i < gamePlayCameras.Count; ++i)
            {
                Vector3 position = gamePlayCameras[i].transform.position;
                for (int j = 0; j < SamplePointOffsets.Length; ++j)
                {
                    Gizmos.DrawSphere(position + SamplePointOffsets[j], 0.5f);
                }
            }
        }
    }

    /// <summary>
    /// textureSize is also used by SampleDepth for pixel mapping, so it must match the size of the
    /// baked texture.
    /// </summary>
    public int GetTextureSize()
    {
        return textureSize;
    }

    public float GetOrthoSize()
    {
        return orthoSize;
    }

    public float GetHeight()
    {
        return height;
    }

    public float GetDistance()
    {
        return distance;
    }

    #endregion
}
