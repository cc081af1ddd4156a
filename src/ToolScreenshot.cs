using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Developer tool: saves a screenshot of the game view, enlarged by a whole factor, into the
/// Screenshots folder beside the save data, named by the time it was taken.
/// </summary>
public static class ToolScreenshot
{
    public static void Screenshot(int superSize)
    {
        string folder = Path.Combine(Application.persistentDataPath, "Screenshots");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
        ScreenCapture.CaptureScreenshot(path, superSize);
        Debug.Log("Screenshot saved to " + path);
    }
}
