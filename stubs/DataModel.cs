// Stand-in for the maker's data model: only the classes and fields that the manager and the DICOM
// replacement use. Classes, because the DICOM library fills them in place.
using System;

namespace Ecom.Library.DataModel
{
    public class ECOM_WORK { }
    public class ECOM_WORKREF { }
    public class ECOM_PANEL_INFO { }
    public class ECOM_SOFTWARE_INFO { }
    public class ECOM_EXI_PARAM { }
    public class ECOM_ICON_INFO { }
    public class ECOM_SERIES_IMAGE
    {
        public string strPrimarySopUID;
        public string strSecondarySopUID;
        public string strReserve2;
    }
    public class ECOM_CURRENT_TECHNICAL
    {
        public int nKVP;
        public float fmS;
        public float fmA;
        public float fFMA;
    }
    public class ECOM_IMAGE_INFO
    {
        public int nWidth;
        public int nHeight;
        public int nBits;
        public IntPtr pwData; // 16-bit pixels, row after row
    }
    public class ECOM_ESA_PARAM
    {
        public int nWinWidth;
        public int nWinCenter;
    }
    public class ECOM_IMAGE_PROCESS_PARAM
    {
        public ECOM_ESA_PARAM Esa = new ECOM_ESA_PARAM();
    }
}

namespace Ecom.Library.DataModel.XmlEntity.Protocol
{
    public class ECOM_PROCEDURE_VIEW
    {
        public string strViewPosition;
        public string strBodyPartExamined;
    }
}
