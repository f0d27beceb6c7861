/*
 * Opens args[0] as the high and args[1] as the low DICOM image in a new manager on a fresh viewer,
 * then prints the open result, the result call's return code, and the bone and soft paths it gives
 * back.
 */
using System;
using AxXRViewerCtrlLib;
using XRViewer_DualEnergyManager;

// Example <high.dcm> <low.dcm>: runs one dual-energy session on the viewer stand-in.
class Program
{
    static void Main(string[] args)
    {
        AxXRViewerCtrl viewer = new AxXRViewerCtrl();
        // The mode follows the bitness of the running process.
        ProcessMode pm = Environment.Is64BitProcess ? ProcessMode.X64 : ProcessMode.X32;
        XRViewer_DualEnergyManager.XRViewer_DualEnergyManager manager =
            new XRViewer_DualEnergyManager.XRViewer_DualEnergyManager(viewer, "", pm);
        Console.WriteLine("OpenDualEnergyImage: " + manager.OpenDualEnergyImage(args[0], args[1]));
        string strBone = null, strSoft = null;
        Console.WriteLine("GetDualEnergyResult: " + manager.GetDualEnergyResult(ref strBone, ref strSoft));
        Console.WriteLine("bone: " + strBone);
        Console.WriteLine("soft: " + strSoft);
    }
}
