// Stand-in for the maker's XRViewer ActiveX control, a DICOM renderer that is not rebuilt here: it
// draws nothing and keeps what a viewer would have been told.
using System.Collections.Generic;
using System.Windows.Forms;

namespace AxXRViewerCtrlLib
{
    public class AxXRViewerCtrl : Control
    {
        // The files opened since the last ClearScreen, in pane order.
        public List<string> Images = new List<string>();
        // The hot pane: setting it stands for the user's click on a pane.
        public int HotImage = -1;
        // One line a call received, IndexOfHotImage aside: the name and its arguments.
        public List<string> Calls = new List<string>();

        public void SetLayout(int nRows, int nCols) { Calls.Add("SetLayout " + nRows + " " + nCols); }
        public void ClearScreen()
        {
            Calls.Add("ClearScreen");
            Images.Clear();
            HotImage = -1;
        }
        public void OpenDicomFile(string strFile)
        {
            Calls.Add("OpenDicomFile " + strFile);
            Images.Add(strFile);
            HotImage = Images.Count - 1;
        }
        public int IndexOfHotImage() { return HotImage; }
        public void SaveToFile(string strFile) { Calls.Add("SaveToFile " + strFile); }
        public void SetLeftButton(int nMode) { Calls.Add("SetLeftButton " + nMode); }
        public void PostMessageToMainWindow(uint msg, uint wParam, uint lParam) { Calls.Add("PostMessageToMainWindow " + msg + " " + wParam + " " + lParam); }
        public void PostMessageToHotView(uint msg, uint wParam, uint lParam) { Calls.Add("PostMessageToHotView " + msg + " " + wParam + " " + lParam); }
        public void ZoomFitInWindow() { Calls.Add("ZoomFitInWindow"); }
        public void ZoomPixelByPixel() { Calls.Add("ZoomPixelByPixel"); }
    }
}
