// Stand-in for the scanner bridge: the real ScanBridge drives TWAIN and WIA scanner drivers on
// Windows. This one takes its scanners from the environment variable SCANBRIDGE_TWAIN_DEVICES or
// SCANBRIDGE_WIA_DEVICES ("Name|ID" entries separated by ';') and scans blank white pages into
// binary PNM files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ScanBridge
{
    public class ScanBdg : MarshalByRefObject
    {
        private string mDriver = "TWAIN";
        private string[] mDevices = new string[0];
        private string mTempDirectory = Path.GetTempPath();
        private bool mShowUI = false;
        private string mColorMode = "RGB";
        private int mDPI = 100;
        private bool mDuplex = false;
        private List<string> mFileNames = new List<string>();
        private bool mDone = false;

        public void SetTwainDriver()
        {
            mDriver = "TWAIN";
        }

        public void SetWIADriver()
        {
            mDriver = "WIA";
        }

        public void Init()
        {
            string devices = Environment.GetEnvironmentVariable("SCANBRIDGE_" + mDriver + "_DEVICES") ?? "";
            mDevices = devices.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int GetDeviceCount()
        {
            return mDevices.Length;
        }

        public string GetDeviceNameAndDevIDByIndex(int AIndex)
        {
            return mDevices[AIndex];
        }

        public string ShowInfo()
        {
            return String.Format("ScanBridge stand-in: {0} driver, {1} scanner(s), {2}, {3} DPI, duplex {4}, scan UI {5}, temp {6}",
                mDriver, mDevices.Length, mColorMode, mDPI, mDuplex, mShowUI, mTempDirectory);
        }

        public void SetTempDirectory(string ADirectory)
        {
            mTempDirectory = ADirectory;
        }

        public void ShowScanUI(bool AShow)
        {
            mShowUI = AShow;
        }

        public void SetMonochrome()
        {
            mColorMode = "Monochrome";
        }

        public void SetGray()
        {
            mColorMode = "Gray";
        }

        public void SetRGB()
        {
            mColorMode = "RGB";
        }

        public void SetDPI(int AValue)
        {
            mDPI = AValue;
        }

        public void SetDuplex(bool AValue)
        {
            mDuplex = AValue;
        }

        /// <summary>
        /// Writes one blank US Letter page (two when duplex) at the set DPI: PBM for monochrome,
        /// PGM for gray, PPM for RGB.
        /// </summary>
        public bool ScanPages(string AScannerID)
        {
            mFileNames = new List<string>();
            mDone = false;
            if (Array.FindIndex(mDevices, d => d.Substring(d.IndexOf('|') + 1) == AScannerID) < 0)
            {
                return false;
            }
            int width = mDPI * 17 / 2;
            int height = mDPI * 11;
            int mode = Array.IndexOf(new string[] { "Monochrome", "Gray", "RGB" }, mColorMode);
            string header = "P" + (4 + mode) + "\n" + width + " " + height + "\n" + (mode == 0 ? "" : "255\n");
            byte[] row = new byte[new int[] { (width + 7) / 8, width, width * 3 }[mode]];
            if (mode != 0)
            {
                // In PBM a 0 bit is white; in PGM and PPM white is the maximum value.
                for (int i = 0; i < row.Length; i++)
                    row[i] = 255;
            }
            string baseName = Path.Combine(mTempDirectory, "scan_" + Guid.NewGuid().ToString("N"));
            for (int page = 1; page <= (mDuplex ? 2 : 1); page++)
            {
                string fileName = baseName + "_" + page + new string[] { ".pbm", ".pgm", ".ppm" }[mode];
                using (FileStream stream = File.Create(fileName))
                {
                    byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    for (int y = 0; y < height; y++)
                        stream.Write(row, 0, row.Length);
                }
                mFileNames.Add(fileName);
            }
            mDone = true;
            return true;
        }

        public bool HasScannedImage()
        {
            return mFileNames.Count > 0;
        }

        public bool DoneScan()
        {
            return mDone;
        }

        public string GetScannedImageFileNames()
        {
            return String.Join(";", mFileNames);
        }
    }
}
