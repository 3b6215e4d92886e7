using System;
using System.IO;
using UnityEngine;

// The panel's screenshot (lost from the first commit; SolveController takes one per generated layout).
public class PanelController : MonoBehaviour
{
    public void CaptureScreenShot()
    {
        // Milliseconds in the stamp keep two captures in the same second on separate files.
        ScreenCapture.CaptureScreenshot(Path.Combine(Application.persistentDataPath, "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png"));
    }
}
