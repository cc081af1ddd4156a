/*
 * In Awake, shows the render texture of CameraArrow.Instance if both the image and the instance
 * exist at that moment.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIJobComponentJobArrow : UIPlayerBasedElement
{
	[SerializeField] private RawImage arrowImage;

	protected override void Awake()
	{
		base.Awake();
		if (arrowImage && CameraArrow.Instance)
		{
			arrowImage.texture = CameraArrow.Instance.GetRenderTexture();
		}
	}
}
