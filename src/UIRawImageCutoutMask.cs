using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws only where the stencil differs, cutting a hole where a mask wrote.
/// </summary>
public class UIRawImageCutoutMask : RawImage
{
    public override Material materialForRendering
    {
        get
        {
            // A new material is made on every read of this property.
            Material material = new Material(base.materialForRendering);
            material.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
            return material;
        }
    }
}
