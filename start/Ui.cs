// The start's part: small builders for the UI objects that the scenes and prefabs hold (a child object, a button
// with its label), as the editor would lay them out.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class Ui
{
    /// <summary>A child object under parent (a RectTransform, as UI objects have).</summary>
    public static GameObject Child(Transform parent, string name, bool active = true)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    /// <summary>A child holding one component of the game.</summary>
    public static T Child<T>(Transform parent, string name, bool active = true) where T : Component
    {
        return Child(parent, name, active).AddComponent<T>();
    }

    /// <summary>A button with an image and a text label; onClick is its listener in the scene (null for none).</summary>
    public static Button Button(Transform parent, string label, UnityAction onClick = null)
    {
        GameObject go = Child(parent, label + " Button");
        Button button = go.AddComponent<Button>();
        // The button's look is its image, as the editor wires a new button.
        button.targetGraphic = go.AddComponent<Image>();
        Child<Text>(go.transform, "Text").text = label;
        if (onClick != null)
            button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>A canvas root: Canvas, CanvasGroup and the game's canvas component.</summary>
    public static T Canvas<T>(GameObject go) where T : Component
    {
        go.AddComponent<Canvas>();
        go.AddComponent<CanvasGroup>();
        return go.AddComponent<T>();
    }
}
