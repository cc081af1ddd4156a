/*
 * Maps animation names to a single Animator parameter write each. The int, bool and float entries
 * from the inspector are merged into one dictionary keyed by animation name on the first
 * ApplyParameter call. After that, ApplyParameter writes the matching entry's stored value and
 * ignores unknown names.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AnimationIntParameterData : AnimationParameterData
{
    [SerializeField]
    private int value;

    public override void Apply(Animator animator)
    {
        animator.SetInteger(this.parameterName, this.value);
    }
}

[System.Serializable]
public class AnimationBoolParameterData : AnimationParameterData
{
    [SerializeField]
    private bool value;

    public override void Apply(Animator animator)
    {
        animator.SetBool(this.parameterName, this.value);
    }
}

[System.Serializable]
public class AnimationFloatParameterData : AnimationParameterData
{
    [SerializeField]
    private float value;

    public override void Apply(Animator animator)
    {
        animator.SetFloat(this.parameterName, this.value);
    }
}

[System.Serializable]
public abstract class AnimationParameterData
{
    [SerializeField]
    protected string animationName;
    [SerializeField]
    protected string parameterName;

    public abstract void Apply(Animator animator);

    public string GetAnimationName()
    {
        return this.animationName;
    }
}

/// <summary>
/// Changes the animator parameters per AnimationState.
/// </summary>
[DisallowMultipleComponent, RequireComponent(typeof(Animator))]
public class AnimationParameter : MonoBehaviour
{
    [SerializeField]
    private AnimationIntParameterData[] intParameterDatas;
    [SerializeField]
    private AnimationBoolParameterData[] boolParameterDatas;
    [SerializeField]
    private AnimationFloatParameterData[] floatParameterDatas;

    private Dictionary < string, AnimationParameterData> bakedParameters;
    private Animator animator;

    private void Bake()
    {
        // A non-null dictionary marks baking as done, so the merge runs once per component.
        if (this.bakedParameters != null)
        {
            return;
        }

        this.animator = this.GetComponent<Animator>();

        // Merge all arrays together.
        int length = this.intParameterDatas.Length + this.boolParameterDatas.Length + this.floatParameterDatas.Length;

        // Capacity equals the combined entry count, so the dictionary does not resize while
        // filling.
        this.bakedParameters = new Dictionary<string, AnimationParameterData>(length);

        AnimationParameterData[] parameters = this.intParameterDatas;
        this.Bake_Internal(parameters);

        parameters = this.boolParameterDatas;
        this.Bake_Internal(parameters);

        parameters = this.floatParameterDatas;
        this.Bake_Internal(parameters);
    }

    private void Bake_Internal(AnimationParameterData[] parameterDatas)
    {
        for (int i = 0; i < parameterDatas.Length; i++)
        {
            // Dictionary.Add throws on a duplicate or null key, so each animation name may appear
            // once across all three arrays. After a throw the dictionary stays partly filled and
            // non-null, and Bake never retries.
            this.bakedParameters.Add(parameterDatas[i].GetAnimationName(), parameterDatas[i]);
        }
    }

    public void ApplyParameter(string animationName)
    {
        this.Bake();

        // A name with no entry leaves the Animator untouched.
        if (this.bakedParameters.TryGetValue(animationName, out AnimationParameterData data))
        {
            data.Apply(this.animator);
        }
    }
}
