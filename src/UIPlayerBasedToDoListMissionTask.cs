/*
 * Renders one mission task line. Headings show neither dot nor tick. Other tasks show a dot while
 * open and a tick once completed. Completed text gets strikethrough while other font styles are
 * kept.
 */
using TMPro;
using UnityEngine;

public class UIPlayerBasedToDoListMissionTask : UIElement {
	[SerializeField]
	private GameObject dotGameObject;

	[SerializeField]
	private GameObject tickGameObject;

	[SerializeField]
	private TextMeshProUGUI tmpText;

	public void Setup(WorldMissionTask task) {
		if (dotGameObject) {
			dotGameObject.gameObject.SetActive(!task.IsTaskHeading() && !task.IsTaskCompleted());
		}

		if (tickGameObject) {
			tickGameObject.gameObject.SetActive(!task.IsTaskHeading() && task.IsTaskCompleted());
		}

		if (tmpText) {
			tmpText.text = task.GetTaskText();

			if (task.IsTaskCompleted()) {
				tmpText.fontStyle |= FontStyles.Strikethrough;
			} else {
				tmpText.fontStyle &= ~FontStyles.Strikethrough;
			}
		}
	}
}
