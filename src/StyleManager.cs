using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the game's font and text size, and gives them to every Text whose GameObject's tag starts
/// with "Style.", such as ChatUI's chat lines.
/// </summary>
public class StyleManager : MonoBehaviour
{
    // Set in the scene. The settings screen's font dropdown lists their names, and the first one is
    // the game's font until another is chosen.
    public Font[] fonts;
    public int fontSize = 24;
    public int fontSizeStep = 2;

    Font gameFont;

    Font GameFont
    {
        get { return gameFont ?? fonts[0]; }
    }

    /// <summary>
    /// Styles every active text in the scene, so it runs again whenever a page is shown.
    /// </summary>
    public void UpdateStyles()
    {
        foreach (Text text in FindObjectsOfType<Text>())
        {
            UpdateStylesFromGameObject(text.gameObject);
        }
    }

    public void UpdateStylesFromGameObject(GameObject styledObject)
    {
        Text text = styledObject.GetComponent<Text>();
        if (styledObject.tag.StartsWith("Style.") && text != null)
        {
            text.font = GameFont;
            text.fontSize = fontSize;
        }
    }

    public string GetGameFont()
    {
        return GameFont.name;
    }

    /// <summary>
    /// A name that is not one of the fonts leaves the font as it is.
    /// </summary>
    public void SetGameFont(string fontName)
    {
        gameFont = Array.Find(fonts, font => font.name == fontName) ?? gameFont;
        UpdateStyles();
    }

    /// <summary>
    /// The size never goes below one step.
    /// </summary>
    public void SmallerText()
    {
        fontSize = Math.Max(fontSize - fontSizeStep, fontSizeStep);
        UpdateStyles();
    }

    public void LargerText()
    {
        fontSize += fontSizeStep;
        UpdateStyles();
    }
}
