// Stand-in for the UI Accessibility Plugin (UAP), an Asset Store package that can't be had here.
// Accessibility is off at start; there is no speech: the focus and the gestures come from the host
// (example/'s focus and tap2 commands).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class UAP_AccessibilityManager
{
    static bool enabled;
    static GameObject focus;
    static readonly List<Action> twoFingerTapCallbacks = new List<Action>();

    internal static void Reset()
    {
        enabled = false;
        focus = null;
        twoFingerTapCallbacks.Clear();
    }

    public static bool IsEnabled()
    {
        return enabled;
    }

    public static bool IsActive()
    {
        return enabled;
    }

    public static void EnableAccessibility(bool enable, bool readNotification = false)
    {
        enabled = enable;
        Debug.Log("Accessibility " + (enable ? "on" : "off"));
    }

    public static GameObject GetCurrentFocusObject()
    {
        return focus;
    }

    internal static void SetFocus(GameObject focused)
    {
        focus = focused;
        Debug.Log("Focus: " + focused.name);
    }

    public static void RegisterOnTwoFingerSingleTapCallback(Action callback)
    {
        twoFingerTapCallbacks.Add(callback);
    }

    /// <summary>The host's two-finger tap.</summary>
    public static void TwoFingerSingleTap()
    {
        foreach (Action callback in twoFingerTapCallbacks.ToArray()) callback();
    }

    public static void StopSpeaking()
    {
    }
}

public class UAP_BaseElement : MonoBehaviour
{
    public string m_Hint = "";

    /// <summary>Makes this element's object the screen reader's focus.</summary>
    public void SelectItem(bool forceRepeatItem = false)
    {
        UAP_AccessibilityManager.SetFocus(gameObject);
    }
}
