using System;
using System.Reflection;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Extension methods on engine and plug-in types used throughout the game.
/// </summary>
public static class UnityExtensions
{
    /// <summary>
    /// The component on this object, else the first one found on its parents (inactive parents included).
    /// </summary>
    public static T GetComponentElseParent<T>(this GameObject gameObject)
    {
        T component = gameObject.GetComponent<T>();
        if (component != null)
        {
            return component;
        }

        Transform parent = gameObject.transform.parent;
        return parent ? parent.GetComponentInParent<T>(true) : default;
    }

    public static T GetComponentElseParent<T>(this Component component)
    {
        return component.gameObject.GetComponentElseParent<T>();
    }

    public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
    {
        T component = gameObject.GetComponent<T>();
        return component ? component : gameObject.AddComponent<T>();
    }

    /// <summary>
    /// Adds a component of the original's type to destination and copies the fields Unity serializes
    /// (public or [SerializeField], not delegates); runtime state is left at its defaults.
    /// </summary>
    public static T CopyComponent<T>(this T original, GameObject destination) where T : Component
    {
        Type type = original.GetType();
        T copy = destination.AddComponent(type) as T;
        if (!copy)
        {
            return null;
        }

        for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                bool bSerialized = (field.IsPublic || field.IsDefined(typeof(SerializeField), true)) && !field.IsDefined(typeof(NonSerializedAttribute), true);
                if (bSerialized && !field.IsInitOnly && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(copy, field.GetValue(original));
                }
            }
        }
        return copy;
    }

    #region UI

    /// <summary>
    /// Scrolls vertically so the target's centre sits in the middle of the view, as far as the content allows.
    /// </summary>
    public static void ScrollToCenter(this ScrollRect scrollRect, RectTransform target)
    {
        RectTransform content = scrollRect.content;
        RectTransform view = scrollRect.transform as RectTransform;
        if (!content || !view || !target)
        {
            return;
        }

        Rect contentRect = content.rect;
        float scrollable = contentRect.height - view.rect.height;
        if (scrollable <= 0.0f)
        {
            return;
        }

        Vector3 targetCenter = content.InverseTransformPoint(target.TransformPoint(target.rect.center));
        float fromTop = contentRect.yMax - targetCenter.y - view.rect.height * 0.5f;
        Vector2 position = scrollRect.normalizedPosition;
        position.y = 1.0f - Mathf.Clamp01(fromTop / scrollable);
        scrollRect.normalizedPosition = position;
    }

    /// <summary>
    /// Columns (x) and rows (y) of the laid-out grid: the active children sharing the first one's row count as the columns.
    /// The layout is rebuilt first, as children added this frame are placed only when the canvas next renders.
    /// </summary>
    public static Vector2Int GetColumRowCount(this GridLayoutGroup gridLayout)
    {
        Transform grid = gridLayout.transform;
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)grid);
        int count = 0;
        int columns = 0;
        float firstRowY = 0.0f;
        for (int i = 0; i < grid.childCount; i++)
        {
            Transform child = grid.GetChild(i);
            if (!child.gameObject.activeSelf)
            {
                continue;
            }

            if (count == 0)
            {
                firstRowY = child.localPosition.y;
            }
            if (Mathf.Abs(child.localPosition.y - firstRowY) < 0.5f)
            {
                columns++;
            }
            count++;
        }

        columns = Mathf.Max(columns, 1);
        return new Vector2Int(columns, Mathf.CeilToInt(count / (float)columns));
    }

    /// <summary>
    /// Brings an HDR colour (a channel above 1) back to its base colour, then scales it by intensity.
    /// Alpha is kept.
    /// </summary>
    public static void SetColorHDR(ref this Color color, float intensity)
    {
        float maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        float scale = maxChannel > 1.0f ? intensity / maxChannel : intensity;
        color.r *= scale;
        color.g *= scale;
        color.b *= scale;
    }

    #endregion

    #region Joints

    /// <summary>
    /// Drives the joint so its body reaches targetLocalRotation, both rotations relative to the same parent,
    /// startLocalRotation being the body's local rotation when the joint was set up.
    /// </summary>
    public static void SetTargetRotationLocal(this ConfigurableJoint joint, Quaternion targetLocalRotation, Quaternion startLocalRotation)
    {
        // Change of the body seen in its own frame (the frame the joint axes are given in).
        joint.SetTargetRotationInJointSpace(Quaternion.Inverse(startLocalRotation) * targetLocalRotation);
    }

    /// <summary>
    /// Like SetTargetRotationLocal with world rotations; a joint configured in world space takes the change in world axes.
    /// </summary>
    public static void SetTargetRotation(this ConfigurableJoint joint, Quaternion targetWorldRotation, Quaternion startWorldRotation)
    {
        Quaternion change = joint.configuredInWorldSpace
            ? targetWorldRotation * Quaternion.Inverse(startWorldRotation)
            : Quaternion.Inverse(startWorldRotation) * targetWorldRotation;
        joint.SetTargetRotationInJointSpace(change);
    }

    /// <summary>
    /// The joint frame has x along axis, y along secondaryAxis (made perpendicular) and z = x cross y.
    /// targetRotation is the inverse of the wanted change, expressed in that frame.
    /// </summary>
    private static void SetTargetRotationInJointSpace(this ConfigurableJoint joint, Quaternion change)
    {
        Vector3 x = joint.axis.normalized;
        Vector3 z = Vector3.Cross(x, joint.secondaryAxis).normalized;
        Vector3 y = Vector3.Cross(z, x);
        Quaternion jointToBody = Quaternion.LookRotation(z, y);
        joint.targetRotation = Quaternion.Inverse(jointToBody) * Quaternion.Inverse(change) * jointToBody;
    }

    #endregion

    #region Rewired

    /// <summary>
    /// The axis as a per-frame delta: mouse axes already are one; sticks and keys (absolute values) are scaled
    /// by absoluteToRelMult per second of this frame.
    /// </summary>
    public static float GetAxisRelative(this Player player, string actionName, float absoluteToRelMult)
    {
        return ToRelative(player, player.GetAxis(actionName), absoluteToRelMult);
    }

    public static float GetAxisRelative(this Player player, int actionId, float absoluteToRelMult)
    {
        return ToRelative(player, player.GetAxis(actionId), absoluteToRelMult);
    }

    private static float ToRelative(Player player, float value, float absoluteToRelMult)
    {
        Controller controller = player.controllers.GetLastActiveController();
        if (controller != null && controller.type == ControllerType.Mouse)
        {
            return value;
        }
        return value * absoluteToRelMult * Time.unscaledDeltaTime;
    }

    #endregion
}
