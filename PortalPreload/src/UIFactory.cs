using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UIManager;

/// <summary>
/// How a text is styled.
/// </summary>
public enum TextRole
{
    Title
}

/// <summary>
/// Builds the UI pieces the TargetPortal map card is made of.
/// </summary>
public static class UIFactory
{
    /// <summary>
    /// A panel of the given size under <paramref name="parent"/>, with an Image background, dark and
    /// translucent when <paramref name="dark"/> is set.
    /// </summary>
    public static GameObject Panel(string name, Transform parent, Vector2 size, bool dark)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        go.GetComponent<Image>().color = dark ? new Color(0f, 0f, 0f, 0.6f) : Color.white;
        return go;
    }

    /// <summary>
    /// A text child of <paramref name="parent"/> in the style of <paramref name="role"/>.
    /// </summary>
    public static TextMeshProUGUI TmpText(string name, RectTransform parent, string text, TextRole role, int fontSize, TextAlignmentOptions align)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var tmp = go.GetComponent<TextMeshProUGUI>();
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.alignment = align;
        tmp.color = role == TextRole.Title ? new Color(1f, 0.85f, 0.5f) : Color.white;
        return tmp;
    }
}
