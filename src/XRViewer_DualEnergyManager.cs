/*
 * Runs a dual-energy subtraction inside a 2x2 viewer control and keeps the results on screen.
 * OpenDualEnergyImage shows a high- and low-energy DICOM pair and decodes both into 16-bit pixel
 * buffers. It passes them to a native subtraction library chosen by ProcessMode, saves the bone
 * and soft outputs as new DICOM files beside the sources, and opens them in panes 2 and 3.
 * bProcessFinished is set only after a whole run succeeds, and it gates the hot-image tools other
 * than mouse mode. A new open or CloseCurrentProcess clears it. The two wrapper classes declare
 * the same entry points and differ only in the DLL they load.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using DCMFileCLRDll;
using Ecom.Library.DataModel;
using Ecom.Library.DataModel.XmlEntity.Protocol;

namespace XRViewer_DualEnergyManager
{
    public class XRViewer_DualEnergyManager
    {
        /// <summary>
        /// Every public method except GetDualEnergyResult returns early when this is null.
        /// </summary>
        private AxXRViewerCtrlLib.AxXRViewerCtrl XRV_DualEnergy;
        /// <summary>
        /// Reads and writes the DICOM files, using the config path set in the constructor; it is
        /// disposed in the finalizer.
        /// </summary>
        private ClrDicomFile DicomFile = new ClrDicomFile();
        ProcessMode PM;
        /// <summary>
        /// nBWW and nBWL take the first pair of the native window block and become the bone file's
        /// window width and center; nSWW and nSWL take the second pair for the soft file.
        /// </summary>
        private int nBWW; 
        private int nBWL; 
        private int nSWW; 
        private int nSWL; 
        /// <summary>
        /// Holds the renamed result paths after a run, for SaveHotImageChange and
        /// GetDualEnergyResult.
        /// </summary>
        private string strBoneFile;
        private string strSoftFile;
        /// <summary>
        /// One zoom flag per pane of the 2x2 layout, indexed directly by the hot pane, so it
        /// assumes a hot index of 0 to 3; true means pixel-by-pixel is shown.
        /// </summary>
        bool[] barrP2P = new bool[4]; 
        bool bProcessFinished = false;

        /// <summary>
        /// PM is kept for the life of the object and decides which native DLL every run calls.
        /// </summary>
        public XRViewer_DualEnergyManager(AxXRViewerCtrlLib.AxXRViewerCtrl xrv, string strDicomConfigFile, ProcessMode pm)
        {
            XRV_DualEnergy = xrv;
            XRV_DualEnergy.SetLayout(2, 2);
            DicomFile.SetXmlFilePath(strDicomConfigFile);
            PM = pm;
        }
        ~XRViewer_DualEnergyManager()
        {
            XRV_DualEnergy = null;
            DicomFile.Dispose();
        }

        /// <summary>
        /// Returns -2 without a control, -1 if either file is missing, the native code if
        /// subtraction fails, and 0 on success; exceptions from saving or moving pass out after the
        /// finally block runs.
        /// </summary>
        public int OpenDualEnergyImage(string strHighEnergy, string strLowEnergy)
        {
            if (XRV_DualEnergy == null)
            {
                return -2;
            }
            if (File.Exists(strHighEnergy) && File.Exists(strLowEnergy))
            {
                // The two source images are opened first, so they take panes 0 and 1 of the 2x2
                // layout. The results opened later take panes 2 and 3.
                // As in CloseCurrentProcess, the flag is cleared with the screen, so a run that fails
                // from here on leaves no earlier result for the getter and the tools.
                bProcessFinished = false;
                XRV_DualEnergy.ClearScreen();
                XRV_DualEnergy.OpenDicomFile(strHighEnergy);
                XRV_DualEnergy.OpenDicomFile(strLowEnergy);
                XRV_DualEnergy.SetLayout(2, 2);
            }
            else
            {
                return -1;
            }
            // These objects are filled from the high-energy file and later reused to write the
            // bone header, so the bone file inherits that image's study data.
            ECOM_WORK pWork = new ECOM_WORK();
            ECOM_WORKREF pWorkRef = new ECOM_WORKREF();
            ECOM_SERIES_IMAGE pSeries = new ECOM_SERIES_IMAGE();
            ECOM_CURRENT_TECHNICAL pCurrentTechnical = new ECOM_CURRENT_TECHNICAL();
            ECOM_PROCEDURE_VIEW pProcedureView = new ECOM_PROCEDURE_VIEW();
            ECOM_PANEL_INFO pPanelInfo = new ECOM_PANEL_INFO();
            ECOM_IMAGE_PROCESS_PARAM pProcessParam = new ECOM_IMAGE_PROCESS_PARAM();
            ECOM_SOFTWARE_INFO pSoftInfo = new ECOM_SOFTWARE_INFO();
            string strType = ".raw";
            ECOM_EXI_PARAM pExiParam = new ECOM_EXI_PARAM();

            // Keeps the folder with its trailing backslash, e.g. "C:\img\h.dcm" gives "C:\img\",
            // which is also where the bone file is saved.
            int nIndex = strHighEnergy.LastIndexOf('\\');
            string strFilePath = strHighEnergy.Substring(0, nIndex + 1);
            ECOM_IMAGE_INFO pHighData = new ECOM_IMAGE_INFO();
            DicomFile.OpenDCMFile(strFilePath, strHighEnergy, pWork, pWorkRef,
            pSeries, pCurrentTechnical, pProcedureView, pPanelInfo,
            pHighData, pProcessParam, pSoftInfo, strType, pExiParam);
            // Two bytes per pixel: a 3000x2500 image copies 15,000,000 bytes from the native
            // pwData buffer into a managed array.
            byte[] pHD = new byte[2 * pHighData.nWidth * pHighData.nHeight];
            Marshal.Copy(pHighData.pwData, pHD, 0, 2 * pHighData.nWidth * pHighData.nHeight);

            // A separate set of objects for the low-energy file, so the soft output carries that
            // image's metadata rather than the high image's.
            ECOM_WORK pWorkL = new ECOM_WORK();
            ECOM_WORKREF pWorkRefL = new ECOM_WORKREF();
            ECOM_SERIES_IMAGE pSeriesL = new ECOM_SERIES_IMAGE();
            ECOM_CURRENT_TECHNICAL pCurrentTechnicalL = new ECOM_CURRENT_TECHNICAL();
            ECOM_PROCEDURE_VIEW pProcedureViewL = new ECOM_PROCEDURE_VIEW();
            ECOM_PANEL_INFO pPanelInfoL = new ECOM_PANEL_INFO();
            ECOM_IMAGE_PROCESS_PARAM pProcessParamL = new ECOM_IMAGE_PROCESS_PARAM();
            ECOM_SOFTWARE_INFO pSoftInfoL = new ECOM_SOFTWARE_INFO();
            string strTypeL = ".raw";
            ECOM_EXI_PARAM pExiParamL = new ECOM_EXI_PARAM();

            int nIndexL = strLowEnergy.LastIndexOf('\\');
            string strFilePathL = strLowEnergy.Substring(0, nIndexL + 1);
            ECOM_IMAGE_INFO pLowData = new ECOM_IMAGE_INFO();
            DicomFile.OpenDCMFile(strFilePathL, strLowEnergy, pWorkL, pWorkRefL,
            pSeriesL, pCurrentTechnicalL, pProcedureViewL, pPanelInfoL,
            pLowData, pProcessParamL, pSoftInfoL, strTypeL, pExiParamL);
            byte[] pLD = new byte[2 * pLowData.nWidth * pLowData.nHeight];
            Marshal.Copy(pLowData.pwData, pLD, 0, 2 * pLowData.nWidth * pLowData.nHeight);

            int ret = -1;

            // The library reads inputs from slots 0 to 3 and fills the output slots; this code
            // reads outputs 1, 3 and 5, and the clearing leaves every other slot zero.
            IntPtr[] pInArray = new IntPtr[100];
            IntPtr[] pOutArray = new IntPtr[100];
            Array.Clear(pInArray, 0, 100);
            Array.Clear(pOutArray, 0, 100);

            //HIGH
            int[] arrParam = new int[10];
            // Each parameter block holds 10 ints, which is the 40 bytes allocated below: two
            // zeros, then width, height and bit depth, with the rest left at zero.
            arrParam[0] = 0;
            arrParam[1] = 0;
            arrParam[2] = pHighData.nWidth;
            arrParam[3] = pHighData.nHeight;
            arrParam[4] = pHighData.nBits;
            pInArray[0] = Marshal.AllocHGlobal(40);//指针在托管和非托管堆栈之间传递要在非托管堆中分配内存
            Marshal.Copy(arrParam, 0, pInArray[0], 10);//将托管代码中的数据编组到非托管内存
            pInArray[1] = Marshal.AllocHGlobal(2 * pHighData.nWidth * pHighData.nHeight);
            Marshal.Copy(pHD, 0, pInArray[1], 2 * pHighData.nWidth * pHighData.nHeight);//将托管代码中的数据编组到非托管内存

            //LOW

            int[] arrParamL = new int[10];
            arrParamL[0] = 0;
            arrParamL[1] = 0;
            arrParamL[2] = pLowData.nWidth;
            arrParamL[3] = pLowData.nHeight;
            arrParamL[4] = pLowData.nBits;
            pInArray[2] = Marshal.AllocHGlobal(40);
            Marshal.Copy(arrParamL, 0, pInArray[2], 10);
            pInArray[3] = Marshal.AllocHGlobal(2 * pLowData.nWidth * pLowData.nHeight);
            Marshal.Copy(pLD, 0, pInArray[3], 2 * pLowData.nWidth * pLowData.nHeight);

            // Only the high image's size goes here, and the count passed with it is 2; each
            // image's own size is also in its parameter block.
            float[] fMicroParm = new float[2];
            fMicroParm[0] = pHighData.nWidth;
            fMicroParm[1] = pHighData.nHeight;

            // Any mode other than X32 uses the 64-bit DLL, and the DLL must match the bitness of
            // the running process or loading it fails.
            if(PM == ProcessMode.X32)
                ret = DualEnergyAlgotithmX32.DualEnergySubProcess(pInArray, fMicroParm, 2, pOutArray, 2);
            else
                ret = DualEnergyAlgotithmX64.DualEnergySubProcess(pInArray, fMicroParm, 2, pOutArray, 2);

            // The finally below releases the native output and frees the input buffers, whatever the
            // subtraction returns and whether or not a save or move throws.
            try
            {
                // On failure, the finally block still runs and bProcessFinished stays false,
                // leaving only the two sources in panes 0 and 1.
                if (ret != 0)
                {
                    return ret;
                }

                // Pointing pwData at the native outputs (slot 1 bone, slot 3 soft) makes
                // SaveDCMFile write the result pixels under the source metadata.
                pHighData.pwData = pOutArray[1];
                pLowData.pwData = pOutArray[3];
                int[] nWindowLevel = new int[4];
                // Slot 5 holds four ints in this order: bone width, bone center, soft width, soft
                // center.
                Marshal.Copy(pOutArray[5], nWindowLevel, 0, 4);
                nBWW = nWindowLevel[0];
                nBWL = nWindowLevel[1];
                nSWW = nWindowLevel[2];
                nSWL = nWindowLevel[3];

                string strDateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                string strUID = pSeries.strPrimarySopUID;
                // Finds the sixth dot of the source UID so the new UIDs keep that prefix, e.g.
                // "1.2.3.4.5.6.7.8" keeps "1.2.3.4.5.6." and then gets timestamp digits and ".88"
                // or ".55".
                int nPointCount = 0;
                for (int i = 0; i < 6; i++)
                {
                    nPointCount = strUID.IndexOf('.', nPointCount + 1);
                }
                string strPre = strUID.Remove(nPointCount + 1, strUID.Length - nPointCount - 1);

                // Both results are saved as 12-bit with LUT type 0, and SetLutType is called again
                // before each save.
                pHighData.nBits = 12; //unsigned
                DicomFile.SetLutType(0);
                pSeries.strPrimarySopUID = strPre + strDateTime + ".88";
                pProcedureView.strViewPosition = "Chest DE Bone";
                pProcessParam.Esa.nWinWidth = nBWW;
                pProcessParam.Esa.nWinCenter = nBWL;
                pCurrentTechnical.nKVP = -1001;
                pCurrentTechnical.fmS = -1001;
                pCurrentTechnical.fmA = -1001;
                pCurrentTechnical.fFMA = -1001;
                pSeries.strSecondarySopUID = "";
                pProcedureView.strBodyPartExamined = "HIGH CHEST";
                pSeries.strReserve2 = "3";

                // SaveDCMFile returns the path it wrote. The file is then renamed to the source
                // name with "B" before its last four characters, e.g. "h.dcm" becomes "hB.dcm".
                // Any older file of that name is deleted first because File.Move throws if the
                // target exists.
                strBoneFile = DicomFile.SaveDCMFile(strFilePath, pWork, pWorkRef, pSeries, pCurrentTechnical, pProcedureView,
                                    pPanelInfo, pHighData, pSoftInfo, null, pProcessParam, ".dcm", pExiParam);
                string strBoneFile2 = strHighEnergy.Insert(strHighEnergy.Length - 4, "B");
                if (File.Exists(strBoneFile2))
                {
                    File.Delete(strBoneFile2);
                }
                File.Move(strBoneFile, strBoneFile2);
                strBoneFile = strBoneFile2;

                pLowData.nBits = 12; //unsigned
                DicomFile.SetLutType(0);
                pSeriesL.strPrimarySopUID = strPre + strDateTime + ".55";
                pProcedureViewL.strViewPosition = "Chest DE Soft";
                pProcessParamL.Esa.nWinWidth = nSWW; // sw width
                pProcessParamL.Esa.nWinCenter = nSWL; // sw center
                pCurrentTechnicalL.nKVP = -1001;
                pCurrentTechnicalL.fmS = -1001;
                pCurrentTechnicalL.fmA = -1001;
                pCurrentTechnicalL.fFMA = -1001;
                pSeriesL.strSecondarySopUID = "";
                pProcedureViewL.strBodyPartExamined = "LOW CHEST";
                pSeriesL.strReserve2 = "4";

                strSoftFile = DicomFile.SaveDCMFile(strFilePathL, pWorkL, pWorkRefL, pSeriesL, pCurrentTechnicalL, pProcedureViewL,
                            pPanelInfoL, pLowData, pSoftInfoL, null, pProcessParamL, ".dcm", pExiParamL);
                // Same rename for the soft file, with "S" inserted, e.g. "l.dcm" becomes "lS.dcm".
                string strSoftFile2 = strLowEnergy.Insert(strLowEnergy.Length - 4, "S");
                if (File.Exists(strSoftFile2))
                {
                    File.Delete(strSoftFile2);
                }
                File.Move(strSoftFile, strSoftFile2);
                strSoftFile = strSoftFile2;

                // Opened after the sources, so bone lands in pane 2 and soft in pane 3, which is
                // what SaveHotImageChange relies on.
                XRV_DualEnergy.OpenDicomFile(strBoneFile2);
                XRV_DualEnergy.OpenDicomFile(strSoftFile2);
                XRV_DualEnergy.SetLayout(2, 2);
            }
            finally
            {
                // Native output is released only after both files are saved, because SaveDCMFile reads
                // the pixels through the pwData pointers, or once the run has failed. Flag 0 releases
                // bone and flag 1 releases soft.
                if (PM == ProcessMode.X32)
                {
                    DualEnergyAlgotithmX32.DualEnergySubReleaseALLMem(pInArray, pOutArray, 0); //bone
                    DualEnergyAlgotithmX32.DualEnergySubReleaseALLMem(pInArray, pOutArray, 1); //soft
                }
                else
                {
                    DualEnergyAlgotithmX64.DualEnergySubReleaseALLMem(pInArray, pOutArray, 0); //bone
                    DualEnergyAlgotithmX64.DualEnergySubReleaseALLMem(pInArray, pOutArray, 1); //soft
                }
                // The input buffers were allocated here, so they are freed here as well.
                for (int i = 0; i < 4; i++)
                {
                    Marshal.FreeHGlobal(pInArray[i]);
                }
                Array.Clear(pInArray, 0, 100);
                Array.Clear(pOutArray, 0, 100);
            }

            // Reached only when the native call returned 0 and every save and move finished
            // without throwing.
            bProcessFinished = true;
            return 0;
        }
        /// <summary>
        /// Writes the hot pane's current display back over its result file. The index is taken mod
        /// 4, so 6 maps to 2 (bone), and source panes 0 and 1 are skipped but still return 0.
        /// </summary>
        public int SaveHotImageChange()
        {
            if (XRV_DualEnergy ==null||!bProcessFinished)
            { 
                return -1; 
            }
            if (XRV_DualEnergy.IndexOfHotImage() %4 == 2) //Bone
            {
                XRV_DualEnergy.SaveToFile(strBoneFile);
            }
            else if (XRV_DualEnergy.IndexOfHotImage() %4 == 3) //Soft
            {
                XRV_DualEnergy.SaveToFile(strSoftFile);
            }
            return 0;
        }
        /// <summary>
        /// The paths are copied out even when -1 is returned, so after a failed or closed run they
        /// may be the previous run's paths or null.
        /// </summary>
        public int GetDualEnergyResult(ref string strBoneFilePath, ref string strSoftFilePath)
        {
            strBoneFilePath = strBoneFile;
            strSoftFilePath = strSoftFile;
            if (!bProcessFinished)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Not gated by bProcessFinished, so it works before any run; unknown values fall back to
        /// arrow mode.
        /// </summary>
        public void SetMouseStatus(MouseStatus ms)
        {
            if (XRV_DualEnergy == null)
            { return; }
            switch (ms)
            {
                case MouseStatus.Arrow:
                    XRV_DualEnergy.SetLeftButton(0); //ARROW
                    break;
                case MouseStatus.Pan:
                    XRV_DualEnergy.SetLeftButton(5); //pan
                    break;
                case MouseStatus.Zoom:
                    XRV_DualEnergy.SetLeftButton(4);//zoom
                    break;
                default:
                    XRV_DualEnergy.SetLeftButton(0); //ARROW
                    break;
            }                             
        }
        /// <summary>
        /// 0x111 is the Win32 WM_COMMAND message, sent with a command id for each flip or rotation;
        /// unknown values do nothing.
        /// </summary>
        public void FlipRotateHotImage(FlipRotate fr)
        {
            if (XRV_DualEnergy == null || !bProcessFinished)
            {
                return;
            }
            switch(fr)
            { 
                case FlipRotate.HFlip:
                    XRV_DualEnergy.PostMessageToMainWindow(0x111, 4400, 0); //H flip
                    break;
                case FlipRotate.VFlip:
                    XRV_DualEnergy.PostMessageToMainWindow(0x111, 4401, 0); // V flip
                    break;
                case FlipRotate.LRotate:
                    XRV_DualEnergy.PostMessageToMainWindow(0x111, 4410, 0); //90S
                    break;
                case FlipRotate.RRotate:
                    XRV_DualEnergy.PostMessageToMainWindow(0x111, 4412, 0); // 90N
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Toggles per pane: since the flags start false, the first call on a pane shows it
        /// pixel-by-pixel and the next fits it back to the window.
        /// </summary>
        public void FitP2PShowHotImage()
        {
            if (XRV_DualEnergy == null || !bProcessFinished)
            {
                return;
            }

            if (barrP2P[XRV_DualEnergy.IndexOfHotImage()] == true) //p2p
            {
                XRV_DualEnergy.ZoomFitInWindow();
                barrP2P[XRV_DualEnergy.IndexOfHotImage()] = false;
            }
            else
            {
                XRV_DualEnergy.ZoomPixelByPixel();
                barrP2P[XRV_DualEnergy.IndexOfHotImage()] = true;
            }
        }
        /// <summary>
        /// Posts the WM_COMMAND message with command 5105 to the main window.
        /// </summary>
        public void InvertHotImage()
        {
            if (XRV_DualEnergy == null || !bProcessFinished)
            {
                return;
            }
            XRV_DualEnergy.PostMessageToMainWindow(0x111, 5105, 0);
        }
        /// <summary>
        /// 273u is the same WM_COMMAND value as 0x111, but here it goes to the hot view rather than
        /// the main window.
        /// </summary>
        public void ResetHotImage()
        {
            if (XRV_DualEnergy == null || !bProcessFinished)
            {
                return;
            }
            XRV_DualEnergy.PostMessageToHotView(273u, 5500u, 0u);
        }
        /// <summary>
        /// Does nothing unless a run has finished; the result files stay on disk and the getter
        /// still returns their paths, but with -1.
        /// </summary>
        public void CloseCurrentProcess()
        {
            if (XRV_DualEnergy == null || !bProcessFinished)
            {
                return;
            }
            bProcessFinished = false;
            XRV_DualEnergy.ClearScreen();
        }
    }
    /// <summary>
    /// Entry points of the 64-bit library, using the Cdecl convention; the IntPtr and float arrays
    /// are passed to native code as pointers to their first elements.
    /// </summary>
    public class DualEnergyAlgotithmX64
    {
        [DllImport("ECOM_DualEnergySub64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DualEnergySubProcess(IntPtr[] pInArray, float[] pMicroParam, int MicroParamNum, IntPtr[] pOutArray, int nOutParamNum);
        [DllImport("ECOM_DualEnergySub64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DualEnergySubReleaseALLMem(IntPtr[] pInArray, IntPtr[] pOutArray, int OutFlag);
    }
    /// <summary>
    /// Same entry points as the 64-bit class, loaded from the 32-bit DLL.
    /// </summary>
    public class DualEnergyAlgotithmX32
    {
        [DllImport("ECOM_DualEnergySub.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DualEnergySubProcess(IntPtr[] pInArray, float[] pMicroParam, int MicroParamNum, IntPtr[] pOutArray, int nOutParamNum);
        [DllImport("ECOM_DualEnergySub.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DualEnergySubReleaseALLMem(IntPtr[] pInArray, IntPtr[] pOutArray, int OutFlag);
    }
    /// <summary>
    /// These values are never passed to the control; SetMouseStatus maps each one to its own button
    /// code.
    /// </summary>
    public enum MouseStatus
    {
        Arrow  = 0,
        Pan    = 1,
        Zoom   = 2,
    }
    /// <summary>
    /// Each value is mapped by FlipRotateHotImage to a WM_COMMAND id posted to the main window.
    /// </summary>
    public enum FlipRotate
    {
        HFlip   = 0,
        VFlip   = 1,
        LRotate = 2,
        RRotate = 3,
    }
    /// <summary>
    /// Read once per call to choose which native class runs the subtraction and which releases its
    /// memory.
    /// </summary>
    public enum ProcessMode
    {
        X32 = 0, //use the 32 program to process
        X64 = 1, //use the 64 program to process
    }
}
