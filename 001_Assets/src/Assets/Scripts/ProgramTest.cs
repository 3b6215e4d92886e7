/*
 * For every running process whose name equals the fixed name, starts the exe of that name from the
 * folder in CopyProgrammFolder's text, so each match causes one launch.
 */
using UnityEngine;
using System.Diagnostics;
using UnityEngine.UI;

public class ProgramFolderOpener : MonoBehaviour
{
    public Text CopyProgrammFolder;
    public void LaunchIfProcessRunning()
    {
        Process[] Process_All_List = Process.GetProcesses();
        foreach (Process ProcessName in Process_All_List)
        {
            if (ProcessName.ProcessName == "SNStoH5.3.9")
            {
                Process.Start(CopyProgrammFolder.text + "\\SNStoH5.3.9.exe");
            }
        }
    }
}
