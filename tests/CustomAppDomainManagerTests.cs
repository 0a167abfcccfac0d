using System;
using System.IO;
using ScanAppDomainManager;
using Xunit;

namespace ScanAppDomainManager.Tests
{
    public class CustomAppDomainManagerTests
    {
        private static readonly string BridgePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScanBridge.dll");

        private static ICustomAppDomainManager NewLoadedManager()
        {
            ICustomAppDomainManager manager = new CustomAppDomainManager();
            manager.LoadScanModule(BridgePath);
            return manager;
        }

        /// <summary>
        /// Console.Error is swapped for a StringWriter and restored in finally, so an action that
        /// throws still leaves the real error stream in place; the return value is everything
        /// written meanwhile.
        /// </summary>
        private static string CaptureError(Action AAction)
        {
            TextWriter error = Console.Error;
            StringWriter writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                AAction();
            }
            finally
            {
                Console.SetError(error);
            }
            return writer.ToString();
        }

        [Fact]
        public void ScanSessionWritesPagesThroughTheBridge()
        {
            Environment.SetEnvironmentVariable("SCANBRIDGE_WIA_DEVICES", "Flatbed|FB1;Feeder|ADF2");
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            ICustomAppDomainManager manager = NewLoadedManager();
            // SetWIADriver must come before Init, because Init builds the environment variable
            // name from the driver chosen at that moment.
            manager.SetWIADriver();
            manager.Init();
            Assert.Equal(2, manager.GetDeviceCount());
            Assert.Equal("Feeder|ADF2", manager.GetDeviceNameAndDevIDByIndex(1));
            manager.SetTempDirectory(dir);
            manager.SetGray();
            manager.SetDPI(20);
            manager.SetDuplex(true);
            manager.ShowScanUI(true);
            Assert.Equal("ScanBridge stand-in: WIA driver, 2 scanner(s), Gray, 20 DPI, duplex True, scan UI True, temp " + dir, manager.ShowInfo());
            // "ADF2" matches the part after '|' in "Feeder|ADF2".
            Assert.True(manager.ScanPages("ADF2"));
            Assert.True(manager.HasScannedImage());
            Assert.True(manager.DoneScan());
            string[] pages = manager.GetScannedImageFileNames().Split(';');
            Assert.Equal(2, pages.Length);
            byte[] page = File.ReadAllBytes(pages[1]);
            // At 20 DPI, a page is 20*17/2 = 170 pixels wide and 20*11 = 220 high; P5 is gray with
            // a 255 maximum.
            string header = "P5\n170 220\n255\n";
            Assert.Equal(header, System.Text.Encoding.ASCII.GetString(page, 0, header.Length));
            // Gray uses one byte per pixel, so the body is 170*220 bytes after the header.
            Assert.Equal(header.Length + 170 * 220, page.Length);
            manager.ReleaseScanModule();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RunShowsTheBridgeInfoAndNeedsTheFile()
        {
            // Run is expected to report the bridge's ShowInfo text on Console.Error, with the
            // default TWAIN driver.
            string error = CaptureError(() => new CustomAppDomainManager().Run(BridgePath, "runapp"));
            Assert.Contains("result = ScanBridge stand-in: TWAIN driver", error);
            error = CaptureError(() => new CustomAppDomainManager().Run(BridgePath + ".missing", "runapp"));
            Assert.Equal("Application cannot be found" + Environment.NewLine, error);
        }

        [Fact]
        public void BridgeErrorsReachTheHostAsTheManagerRules()
        {
            Environment.SetEnvironmentVariable("SCANBRIDGE_TWAIN_DEVICES", "Flatbed|FB1");
            ICustomAppDomainManager manager = NewLoadedManager();
            // No driver call is needed here because TWAIN is the default.
            manager.Init();
            // FB2 is not in the list, so no file is written and the earlier file list is cleared.
            Assert.False(manager.ScanPages("FB2"));
            Assert.False(manager.HasScannedImage());
            Assert.Equal("", manager.GetScannedImageFileNames());
            // With one scanner, index 1 is out of range, and the test expects that exception to
            // reach the caller.
            Assert.ThrowsAny<Exception>(() => manager.GetDeviceNameAndDevIDByIndex(1));
            manager.ReleaseScanModule();
            // After release, the test expects a device count of 0 rather than an exception, and a
            // second release must also be harmless.
            Assert.Equal(0, manager.GetDeviceCount());
            manager.ReleaseScanModule();
            // A missing module is expected to be reported on Console.Error, not thrown, and to
            // leave no bridge loaded.
            Assert.Equal("Application cannot be found" + Environment.NewLine, CaptureError(() => manager.LoadScanModule(BridgePath + ".missing")));
            Assert.Equal(0, manager.GetDeviceCount());
        }
    }
}
