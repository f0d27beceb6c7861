// Replacement for the maker's DICOM library: reads and writes uncompressed DICOM Part 10 files in
// explicit VR little endian, with only the members that the manager calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Ecom.Library.DataModel;
using Ecom.Library.DataModel.XmlEntity.Protocol;

namespace DCMFileCLRDll
{
    public class ClrDicomFile : IDisposable
    {
        private const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        private const string DigitalXRayImageStorage = "1.2.840.10008.5.1.4.1.1.1.1";
        // These VRs have two reserved bytes and a 4-byte length; the others a 2-byte length.
        private static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };
        private string strXmlFilePath; // kept; no setting is read from it
        private int nLutType;
        private List<IntPtr> listPixels = new List<IntPtr>();

        public void SetXmlFilePath(string strPath)
        {
            strXmlFilePath = strPath;
        }
        // 0 writes MONOCHROME2, any other value MONOCHROME1.
        public void SetLutType(int nType)
        {
            nLutType = nType;
        }

        /// <summary>
        /// Fills size, bits, pixels and SOP Instance UID from strFileName. The pixels are copied into
        /// memory that this object frees on Dispose. Returns 0, or -1 when the file is not such a file.
        /// </summary>
        public int OpenDCMFile(string strFilePath, string strFileName, ECOM_WORK pWork, ECOM_WORKREF pWorkRef,
            ECOM_SERIES_IMAGE pSeries, ECOM_CURRENT_TECHNICAL pCurrentTechnical, ECOM_PROCEDURE_VIEW pProcedureView,
            ECOM_PANEL_INFO pPanelInfo, ECOM_IMAGE_INFO pImage, ECOM_IMAGE_PROCESS_PARAM pProcessParam,
            ECOM_SOFTWARE_INFO pSoftInfo, string strType, ECOM_EXI_PARAM pExiParam)
        {
            byte[] data = File.ReadAllBytes(strFileName);
            if (data.Length < 132 || Encoding.ASCII.GetString(data, 128, 4) != "DICM")
            {
                return -1;
            }
            string strSyntax = null;
            int nPixelPos = -1, nPixelLen = 0;
            int pos = 132;
            while (pos + 8 <= data.Length)
            {
                uint tag = (uint)BitConverter.ToUInt16(data, pos) << 16 | BitConverter.ToUInt16(data, pos + 2);
                int len;
                if (Array.IndexOf(LongVRs, Encoding.ASCII.GetString(data, pos + 4, 2)) >= 0)
                {
                    len = pos + 12 <= data.Length ? BitConverter.ToInt32(data, pos + 8) : -1;
                    pos += 12;
                }
                else
                {
                    len = BitConverter.ToUInt16(data, pos + 6);
                    pos += 8;
                }
                if (len < 0 || pos + len > data.Length)
                {
                    return -1;
                }
                switch (tag)
                {
                    case 0x00020010: strSyntax = Text(data, pos, len); break;
                    case 0x00080018: pSeries.strPrimarySopUID = Text(data, pos, len); break;
                    case 0x00280010: pImage.nHeight = BitConverter.ToUInt16(data, pos); break;
                    case 0x00280011: pImage.nWidth = BitConverter.ToUInt16(data, pos); break;
                    case 0x00280101: pImage.nBits = BitConverter.ToUInt16(data, pos); break;
                    case 0x7FE00010: nPixelPos = pos; nPixelLen = len; break;
                }
                pos += len;
            }
            int nBytes = 2 * pImage.nWidth * pImage.nHeight;
            if (strSyntax != ExplicitVRLittleEndian || nPixelPos < 0 || nPixelLen < nBytes)
            {
                return -1;
            }
            pImage.pwData = Marshal.AllocHGlobal(nBytes);
            listPixels.Add(pImage.pwData);
            Marshal.Copy(data, nPixelPos, pImage.pwData, nBytes);
            return 0;
        }

        /// <summary>
        /// Writes strFilePath + SOP Instance UID + strExt and returns that path.
        /// </summary>
        public string SaveDCMFile(string strFilePath, ECOM_WORK pWork, ECOM_WORKREF pWorkRef, ECOM_SERIES_IMAGE pSeries,
            ECOM_CURRENT_TECHNICAL pCurrentTechnical, ECOM_PROCEDURE_VIEW pProcedureView, ECOM_PANEL_INFO pPanelInfo,
            ECOM_IMAGE_INFO pImage, ECOM_SOFTWARE_INFO pSoftInfo, ECOM_ICON_INFO pIconInfo,
            ECOM_IMAGE_PROCESS_PARAM pProcessParam, string strExt, ECOM_EXI_PARAM pExiParam)
        {
            string strUID = pSeries.strPrimarySopUID;
            MemoryStream meta = new MemoryStream();
            Put(meta, 0x0002, 0x0002, "UI", DigitalXRayImageStorage);
            Put(meta, 0x0002, 0x0003, "UI", strUID);
            Put(meta, 0x0002, 0x0010, "UI", ExplicitVRLittleEndian);
            byte[] pixels = new byte[2 * pImage.nWidth * pImage.nHeight];
            Marshal.Copy(pImage.pwData, pixels, 0, pixels.Length);

            string strFile = strFilePath + strUID + strExt;
            using (FileStream file = File.Create(strFile))
            {
                file.Write(new byte[128], 0, 128);
                file.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
                Put(file, 0x0002, 0x0000, "UL", BitConverter.GetBytes((uint)meta.Length));
                meta.WriteTo(file);
                Put(file, 0x0008, 0x0016, "UI", DigitalXRayImageStorage);
                Put(file, 0x0008, 0x0018, "UI", strUID);
                Put(file, 0x0018, 0x0015, "CS", pProcedureView.strBodyPartExamined);
                Put(file, 0x0018, 0x5101, "CS", pProcedureView.strViewPosition);
                Put(file, 0x0028, 0x0002, "US", 1);
                Put(file, 0x0028, 0x0004, "CS", nLutType == 0 ? "MONOCHROME2" : "MONOCHROME1");
                Put(file, 0x0028, 0x0010, "US", pImage.nHeight);
                Put(file, 0x0028, 0x0011, "US", pImage.nWidth);
                Put(file, 0x0028, 0x0100, "US", 16);
                Put(file, 0x0028, 0x0101, "US", pImage.nBits);
                Put(file, 0x0028, 0x0102, "US", pImage.nBits - 1);
                Put(file, 0x0028, 0x0103, "US", 0);
                Put(file, 0x0028, 0x1050, "DS", pProcessParam.Esa.nWinCenter.ToString());
                Put(file, 0x0028, 0x1051, "DS", pProcessParam.Esa.nWinWidth.ToString());
                Put(file, 0x7FE0, 0x0010, "OW", pixels);
            }
            return strFile;
        }

        public void Dispose()
        {
            foreach (IntPtr p in listPixels)
            {
                Marshal.FreeHGlobal(p);
            }
            listPixels.Clear();
        }

        private static string Text(byte[] data, int pos, int len)
        {
            return Encoding.ASCII.GetString(data, pos, len).TrimEnd('\0', ' ');
        }
        private static void Put(Stream s, int group, int element, string vr, int value)
        {
            Put(s, group, element, vr, BitConverter.GetBytes((ushort)value));
        }
        // Text values are padded to even length: UIDs with a zero byte, the others with a space.
        private static void Put(Stream s, int group, int element, string vr, string value)
        {
            value = value ?? "";
            if (value.Length % 2 == 1)
            {
                value += vr == "UI" ? "\0" : " ";
            }
            Put(s, group, element, vr, Encoding.ASCII.GetBytes(value));
        }
        private static void Put(Stream s, int group, int element, string vr, byte[] value)
        {
            BinaryWriter w = new BinaryWriter(s);
            w.Write((ushort)group);
            w.Write((ushort)element);
            w.Write(Encoding.ASCII.GetBytes(vr));
            if (Array.IndexOf(LongVRs, vr) >= 0)
            {
                w.Write((ushort)0);
                w.Write(value.Length);
            }
            else
            {
                w.Write((ushort)value.Length);
            }
            w.Write(value);
            w.Flush();
        }
    }
}
