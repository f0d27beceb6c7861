/*
 * Drives XRViewer_DualEnergyManager against an AxXRViewerCtrl whose Images and Calls lists record
 * what the viewer was told. Input pairs are small synthetic DICOM images that ClrDicomFile writes
 * into a fresh temp folder, and result files are read back through ClrDicomFile. xUnit builds a
 * new class instance for each test, so each test gets its own viewer and folder, and Dispose
 * deletes the folder. Tests that open first note the length of viewer.Calls and compare only the
 * calls made after it. They check result names, UIDs, bit depth and window center, failure codes,
 * which panes save, mouse modes, posted commands, per-pane zoom toggling, and that the tools do
 * nothing before opening or after closing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using AxXRViewerCtrlLib;
using DCMFileCLRDll;
using Ecom.Library.DataModel;
using Ecom.Library.DataModel.XmlEntity.Protocol;
using Xunit;

namespace XRViewer_DualEnergyManager.Tests
{
    // Each test drives the manager as a caller does: on the viewer stand-in, with the DICOM and native
    // stand-ins that the build places beside it, on small images written to a temp folder.
    public class ManagerTests : IDisposable
    {
        private AxXRViewerCtrl viewer = new AxXRViewerCtrl();
        /// <summary>
        /// The trailing slash is needed because SaveDCMFile joins folder, UID and extension with no
        /// separator, for example strDir + "1.2.3.4.5.6.7.1" + ".dcm".
        /// </summary>
        private string strDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName + "/";

        public void Dispose()
        {
            // The delete is recursive, so it also removes the result files the manager writes
            // beside the inputs.
            Directory.Delete(strDir, true);
        }

        // Writes a 14-bit image, 12 rows high, with a pattern of its own; returns its path.
        private string WriteImage(string strUID, int nWidth, int nSeed)
        {
            ushort[] pixels = new ushort[nWidth * 12];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Values stay between 10 and 16009, inside 14 bits. The seed makes each image
                // differ: with seed 3, i = 1 gives 37 + 3 + 10 = 50 and i = 2 gives 74 + 12 + 10 =
                // 96.
                pixels[i] = (ushort)((i * 37 + nSeed * i * i) % 16000 + 10);
            }
            // The array is pinned so that pwData stays valid while SaveDCMFile copies from it with
            // Marshal.Copy.
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            ECOM_IMAGE_INFO image = new ECOM_IMAGE_INFO { nWidth = nWidth, nHeight = 12, nBits = 14, pwData = handle.AddrOfPinnedObject() };
            ECOM_SERIES_IMAGE series = new ECOM_SERIES_IMAGE { strPrimarySopUID = strUID };
            using (ClrDicomFile dicom = new ClrDicomFile())
            {
                // SaveDCMFile reads the procedure view and Esa window fields, so those two
                // arguments must be objects. The arguments passed as null are ones it does not
                // read.
                string strFile = dicom.SaveDCMFile(strDir, null, null, series, null, new ECOM_PROCEDURE_VIEW(), null,
                    image, null, null, new ECOM_IMAGE_PROCESS_PARAM(), ".dcm", null);
                // The handle can be freed here because the pixels were already copied to the file.
                handle.Free();
                return strFile;
            }
        }

        private static short[] Read(string strFile, ECOM_SERIES_IMAGE series, ECOM_IMAGE_INFO image)
        {
            using (ClrDicomFile dicom = new ClrDicomFile())
            {
                Assert.Equal(0, dicom.OpenDCMFile("", strFile, null, null, series, null, null, null, image, null, null, ".raw", null));
                // The copy is made inside the using block because Dispose frees the memory behind
                // pwData.
                short[] pixels = new short[image.nWidth * image.nHeight];
                Marshal.Copy(image.pwData, pixels, 0, pixels.Length);
                return pixels;
            }
        }

        private XRViewer_DualEnergyManager Open(ProcessMode pm)
        {
            XRViewer_DualEnergyManager manager = new XRViewer_DualEnergyManager(viewer, "", pm);
            // Both images are 16 by 12 pixels. The high image (seed 3) and the low image (seed 11)
            // have UIDs that differ only in their last component.
            Assert.Equal(0, manager.OpenDualEnergyImage(WriteImage("1.2.3.4.5.6.7.1", 16, 3), WriteImage("1.2.3.4.5.6.7.2", 16, 11)));
            return manager;
        }

        private static void RunHotImageTools(XRViewer_DualEnergyManager manager)
        {
            // The order matters: HotImageCommandsReachTheViewer expects exactly this sequence of
            // calls.
            foreach (FlipRotate fr in new[] { FlipRotate.HFlip, FlipRotate.VFlip, FlipRotate.LRotate, FlipRotate.RRotate })
            {
                manager.FlipRotateHotImage(fr);
            }
            manager.InvertHotImage();
            manager.ResetHotImage();
            manager.FitP2PShowHotImage();
        }

        [Fact]
        public void OpenWritesBoneAndSoftBesideTheInputs()
        {
            Open(ProcessMode.X64);
            string strBone = strDir + "1.2.3.4.5.6.7.1B.dcm", strSoft = strDir + "1.2.3.4.5.6.7.2S.dcm";
            // The panes are expected to hold high, low, bone and soft in that order. The bone file
            // is named from the high UID plus "B", and the soft file from the low UID plus "S".
            Assert.Equal(new[] { strDir + "1.2.3.4.5.6.7.1.dcm", strDir + "1.2.3.4.5.6.7.2.dcm", strBone, strSoft }, viewer.Images);
            var results = new[] { new { File = strBone, End = ".88", View = "Chest DE Bone" }, new { File = strSoft, End = ".55", View = "Chest DE Soft" } };
            foreach (var result in results)
            {
                ECOM_SERIES_IMAGE series = new ECOM_SERIES_IMAGE();
                ECOM_IMAGE_INFO image = new ECOM_IMAGE_INFO();
                short[] pixels = Read(result.File, series, image);
                Assert.Equal(12, image.nBits);
                // The result UID is expected to keep the first six components of the input UID,
                // then have 14 digits, then end in ".88" for bone or ".55" for soft.
                Assert.Matches(@"^1\.2\.3\.4\.5\.6\.\d{14}\" + result.End + "$", series.strPrimarySopUID);
                // The window center written is the image's own level, the mean of its pixels.
                string strLevel = ((int)pixels.Average(p => (double)p)).ToString();
                // ISO-8859-1 maps each byte to exactly one char, so binary tag bytes can be
                // searched as text.
                string strText = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(result.File));
                Assert.Contains(result.View, strText);
                // The search text is the tag bytes 28 00 50 10, then "DS", then the low length
                // byte rounded up to even, a zero, and the level. For "987" the length byte is 4;
                // the pad space after the value is not part of the search.
                Assert.Contains("\u0028\0\u0050\u0010DS" + (char)((strLevel.Length + 1) / 2 * 2) + "\0" + strLevel, strText);
            }
            // High, low, bone and soft pixels all differ.
            Assert.Equal(4, viewer.Images.Select(f => string.Join(",", Read(f, new ECOM_SERIES_IMAGE(), new ECOM_IMAGE_INFO()))).Distinct().Count());
        }

        [Fact]
        public void OpenFailsOnAMissingFileOrAPairOfDifferentSizes()
        {
            XRViewer_DualEnergyManager manager = new XRViewer_DualEnergyManager(viewer, "", ProcessMode.X64);
            string strHigh = WriteImage("1.2.3.4.5.6.7.1", 16, 3);
            // A low file that does not exist gives -1.
            Assert.Equal(-1, manager.OpenDualEnergyImage(strHigh, strDir + "none.dcm"));
            // A width of 8 against 16 gives 1.
            Assert.Equal(1, manager.OpenDualEnergyImage(strHigh, WriteImage("1.2.3.4.5.6.7.2", 8, 11)));
            string strBone = null, strSoft = null;
            // No pair has opened successfully, so no result is available.
            Assert.Equal(-1, manager.GetDualEnergyResult(ref strBone, ref strSoft));
        }

        [Fact]
        public void SaveHotImageChangeWritesBackOnlyTheResultPanes()
        {
            XRViewer_DualEnergyManager manager = Open(ProcessMode.X64);
            int nCalls = viewer.Calls.Count;
            foreach (int nPane in new[] { 0, 1, 2, 3 })
            {
                // Setting HotImage acts as a click on that pane. Save is expected to return 0 for
                // every pane, but only panes 2 and 3 write a file.
                viewer.HotImage = nPane;
                Assert.Equal(0, manager.SaveHotImageChange());
            }
            Assert.Equal(new[] { "SaveToFile " + viewer.Images[2], "SaveToFile " + viewer.Images[3] }, viewer.Calls.Skip(nCalls));
        }

        [Fact]
        public void GetDualEnergyResultGivesBothPathsAfterProcessing()
        {
            XRViewer_DualEnergyManager manager = Open(ProcessMode.X64);
            string strBone = null, strSoft = null;
            Assert.Equal(0, manager.GetDualEnergyResult(ref strBone, ref strSoft));
            Assert.Equal(viewer.Images.Skip(2), new[] { strBone, strSoft });
        }

        [Fact]
        public void SetMouseStatusSetsTheLeftButtonMode()
        {
            XRViewer_DualEnergyManager manager = new XRViewer_DualEnergyManager(viewer, "", ProcessMode.X64);
            manager.SetMouseStatus(MouseStatus.Arrow);
            manager.SetMouseStatus(MouseStatus.Pan);
            manager.SetMouseStatus(MouseStatus.Zoom);
            // The constructor's SetLayout comes first. Arrow maps to mode 0, Pan to 5 and Zoom to
            // 4.
            Assert.Equal(new[] { "SetLayout 2 2", "SetLeftButton 0", "SetLeftButton 5", "SetLeftButton 4" }, viewer.Calls);
        }

        [Fact]
        public void HotImageCommandsReachTheViewer()
        {
            XRViewer_DualEnergyManager manager = Open(ProcessMode.X32);
            int nCalls = viewer.Calls.Count;
            RunHotImageTools(manager);
            // The four flips and rotations post 4400, 4401, 4410 and 4412, and invert posts 5105,
            // all to the main window. Reset posts 5500 to the hot view, and the first fit on a
            // pane zooms pixel by pixel.
            Assert.Equal(new[] { "PostMessageToMainWindow 273 4400 0", "PostMessageToMainWindow 273 4401 0",
                "PostMessageToMainWindow 273 4410 0", "PostMessageToMainWindow 273 4412 0", "PostMessageToMainWindow 273 5105 0",
                "PostMessageToHotView 273 5500 0", "ZoomPixelByPixel" }, viewer.Calls.Skip(nCalls));
        }

        [Fact]
        public void FitP2PAlternatesOnEachPaneOnItsOwn()
        {
            XRViewer_DualEnergyManager manager = Open(ProcessMode.X64);
            int nCalls = viewer.Calls.Count;
            foreach (int nPane in new[] { 0, 1, 0, 0 })
            {
                viewer.HotImage = nPane;
                manager.FitP2PShowHotImage();
            }
            // Each pane toggles on its own: the first fit on a pane gives pixel-by-pixel, the
            // second gives fit-in-window, and the third gives pixel-by-pixel again.
            Assert.Equal(new[] { "ZoomPixelByPixel", "ZoomPixelByPixel", "ZoomFitInWindow", "ZoomPixelByPixel" }, viewer.Calls.Skip(nCalls));
        }

        [Fact]
        public void HotImageToolsActOnlyBetweenOpenAndClose()
        {
            XRViewer_DualEnergyManager manager = new XRViewer_DualEnergyManager(viewer, "", ProcessMode.X64);
            RunHotImageTools(manager);
            Assert.Equal(-1, manager.SaveHotImageChange());
            // Before any open, only the constructor's layout call is logged.
            Assert.Equal(new[] { "SetLayout 2 2" }, viewer.Calls);

            // The new manager reuses the same viewer, so its call log continues from before.
            manager = Open(ProcessMode.X64);
            manager.CloseCurrentProcess();
            Assert.Equal("ClearScreen", viewer.Calls.Last());
            Assert.Empty(viewer.Images);
            int nCalls = viewer.Calls.Count;
            RunHotImageTools(manager);
            Assert.Equal(-1, manager.SaveHotImageChange());
            // After closing, the tools add no calls.
            Assert.Equal(nCalls, viewer.Calls.Count);
        }
    }
}
