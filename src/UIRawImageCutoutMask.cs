using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws only where the stencil differs, cutting a hole where a mask wrote.
/// </summary>
public class UIRawImageCutoutMask : RawImage
{
    private Material cutoutMaterial;
    private Material cutoutBaseMaterial;

    public override Material materialForRendering
    {
        get
        {
            // The cutout material is made once from the base material, and made again (the old one
            // destroyed) only when the base material changes.
            Material baseMaterial = base.materialForRendering;
            if (cutoutMaterial == null || cutoutBaseMaterial != baseMaterial)
            {
                Destroy(cutoutMaterial);
                cutoutBaseMaterial = baseMaterial;
                cutoutMaterial = new Material(baseMaterial);
                cutoutMaterial.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
            }
            return cutoutMaterial;
        }
    }

    protected override void OnDestroy()
    {
        Destroy(cutoutMaterial);
        base.OnDestroy();
    }
}
