/*
 * COM-visible contract through which an unmanaged host drives the manager; the fixed Guid gives
 * the interface a stable identity for COM clients. The one-shot Run path stands apart from the
 * LoadScanModule, forward calls, ReleaseScanModule sequence.
 */
using System;
using System.Runtime.InteropServices;

namespace ScanAppDomainManager
{
    [Guid("8331B385-9344-4A36-BC0A-BEA67D17BC70")]
    [ComVisible(true)]
    public interface ICustomAppDomainManager
    {
        void InitializeNewDomain(AppDomainSetup appDomainInfo);
        void Run(string assemblyFilename, string friendlyName);

        /// <summary>
        /// LoadScanModule must succeed before any member from ShowInfo down is called, since those
        /// all go through the loaded bridge.
        /// </summary>
        void LoadScanModule(string assemblyFilename);
        void ReleaseScanModule();
        string ShowInfo();
        void Init();
        int GetDeviceCount();
        /// <summary>
        /// Returns "" when the bridge returns null for the given index.
        /// </summary>
        string GetDeviceNameAndDevIDByIndex(int AIndex);
        bool ScanPages(String AScannerID);
        void SetTempDirectory(string ADirectory);
        void ShowScanUI(bool AShow);
        void SetMonochrome();
        void SetGray();
        void SetRGB();
        void SetDPI(int AValue);
        void SetDuplex(bool AValue);
        bool HasScannedImage();
        bool DoneScan();

        string GetScannedImageFileNames();
        void SetWIADriver();
        void SetTwainDriver();

    }
}
