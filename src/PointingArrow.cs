/*
 * Places a sprite arrow above a target transform and bobs it up and down each LateUpdate. For
 * every gameplay camera about to cull, it turns the arrow to face that camera and fades it by
 * distance. AttachCreateInstance clones a prefab, parents it to the target (or to the target's
 * world transform), applies the offset and fading settings, and starts it hidden from all players,
 * so callers must Show it for the players who should see it. Per-player visibility comes from the
 * base class.
 */
using UnityEngine;

/// <summary>
/// Marker arrow that bobs above a game object and faces the camera
/// </summary>
[RequireComponent (typeof(SpriteRenderer))]
public class PointingArrow : PlayerVisibilityRenderer
{
    [SerializeField]
    private Transform parent;
    
    private const float PointSpeed = 3f;
    private const float DistanceFadeMin = 5.0f;
    private const float DistanceFadeMax = 8.0f;

    private float heightOffset = 1f;
    private float pointTime;
    private bool bUseFading;

    private SpriteRenderer spriteRenderer;

    public static PointingArrow AttachCreateInstance(Transform parent, float heightOffset = 1f, bool bUseFading = true)
    {
        // The prefab comes from the persistent content manager; if either the prefab or parent is
        // missing, an error is logged and null is returned.
        PointingArrow pointingArrow = UnitySingleton<PersistentContentManager>.Instance.GetPointingArrowPrefab();

        if (parent && pointingArrow)
        {
            WorldDynamicObject worldDynamicObject = parent.GetComponent<WorldDynamicObject>();
            if (worldDynamicObject)
            {
                // For a WorldDynamicObject, the arrow follows the transform that object returns
                // instead of the one given.
                parent = worldDynamicObject.GetWorldTransform();
            }

            PointingArrow attachedArrow = Instantiate(pointingArrow, parent.position, Quaternion.identity);
            attachedArrow.SetParent(parent);
            attachedArrow.SetHeightOffset(heightOffset);
            attachedArrow.SetUseFading(bUseFading);
            attachedArrow.HideAll();
            return attachedArrow;
        }
        else
        {
            Debug.LogError("You cannot create a pointing arrow from a null transform");
        }

        return null;
    }

    protected override void Awake()
    {
        base.Awake();
        spriteRenderer = GetComponent<SpriteRenderer>();

        // Re-applies the serialized parent so that an arrow placed in a scene is parented the same
        // way as a created one.
        SetParent(parent);
    }

    protected override void Start()
    {
        base.Start();
    }

    private void LateUpdate()
    {
        UpdatePositionOfArrow();
    }

    protected override void OnCameraPreCull(GameplayCamera camera)
    {
        base.OnCameraPreCull(camera);
        
        PointTowardsCamera(camera);

        if (parent)
        {
            UpdateFadeDistance(camera);
        }
    }

    private void PointTowardsCamera(GameplayCamera camera)
    {
        if(camera)
        {
            Vector3 eulerAngles = camera.transform.eulerAngles;
            // Only yaw is copied, turned by 180 degrees, so the arrow stays upright with its front
            // facing the camera.
            transform.eulerAngles = new Vector3(0f, eulerAngles.y + 180f, 0f);
        }  
    }

    private void UpdatePositionOfArrow()
    {
        if(parent)
        {
            pointTime += Time.deltaTime * PointSpeed;
            // Bobs ±0.2 units around heightOffset; at PointSpeed 3, one cycle takes 2π/3 ≈ 2.1
            // seconds. Local scale is set back to one every frame.
            transform.position = parent.position + (Vector3.up * (heightOffset + Mathf.Sin(pointTime) * 0.2f));
            transform.localScale = Vector3.one;
        }
    }

    private void UpdateFadeDistance(GameplayCamera camera)
    {
        if(parent && camera && spriteRenderer)
        {
            float alpha = 1f;

            if (bUseFading)
            {
                Vector3 pos = camera.transform.position;
                Vector3 objectPos = transform.position;
                // Alpha is (distance − 5) / 8 when that shifted distance is at most 8. At 9 units
                // alpha is 0.5, at 13 or more it stays 1, and under 5 units it drops below 0.
                float distance = Vector3.Distance(pos, objectPos);
                distance -= DistanceFadeMin;
                if (distance <= DistanceFadeMax)
                {
                    alpha = distance / DistanceFadeMax;
                }
            }
            
            Color color = spriteRenderer.color;
            color.a = alpha;
            spriteRenderer.color = color;
        }
    }

    public void SetParent(Transform parent)
    {
        this.parent = parent;
        this.transform.parent = parent;
    }

    public void SetUseFading(bool bUseFading)
    {
        this.bUseFading = bUseFading;
    }

    public void SetHeightOffset(float heightOffset)
    {
        this.heightOffset = heightOffset;
    }
}
