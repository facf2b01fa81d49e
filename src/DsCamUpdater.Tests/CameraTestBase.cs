using System;
using System.IO;
using DsCamUpdater.Models;
using DsCamUpdater.ViewModels;

namespace DsCamUpdater.Tests
{
    /// <summary>
    /// A test with its own camera stand-in state folder (DSCAM_DEVICE, see stubs/setupapi.c).
    /// </summary>
    public abstract class CameraTestBase : IDisposable
    {
        /// <summary>
        /// Each test gets its own fresh folder under the temp path, so no device state carries over
        /// from an earlier test.
        /// </summary>
        protected readonly string Device = Path.Combine(Path.GetTempPath(), "dscam-" + Guid.NewGuid().ToString("N"));

        protected CameraTestBase()
        {
            Directory.CreateDirectory(Device);
            // The variable is process-wide. It must be set before the view model is created so the
            // device reads this test's folder.
            Environment.SetEnvironmentVariable("DSCAM_DEVICE", Device);
            // a former test's bus reset watch ended with Glb.AppActive, not through a reset
            Glb.ResetHandleEnable = false;
        }

        protected void Plug(int productId, uint serial = 1234567, uint firmware = 0x01020304, uint fpga = 0x020A0010)
        {
            WriteCurrent61(serial, firmware, fpga);
            // The product file is written after the versions, so a camera seen as plugged already
            // has its wIndex 61 data. Its id is hex without a prefix (0x7016 becomes 7016).
            File.WriteAllText(Path.Combine(Device, "product"), productId.ToString("x"));
        }

        // wIndex 61: serial number, firmware and FPGA versions, little-endian
        protected void WriteCurrent61(uint serial, uint firmware, uint fpga)
        {
            // Twelve bytes: serial at offset 0, firmware at 4, FPGA at 8. BitConverter uses the
            // machine's byte order, which is little-endian on x86 and x64.
            byte[] bytes = new byte[12];
            BitConverter.GetBytes(serial).CopyTo(bytes, 0);
            BitConverter.GetBytes(firmware).CopyTo(bytes, 4);
            BitConverter.GetBytes(fpga).CopyTo(bytes, 8);
            File.WriteAllBytes(Path.Combine(Device, "cur-61.bin"), bytes);
        }

        // The view model as the window creates it; its bus reset watch ends with the test.
        protected static void WithViewModel(Action<MainWindowViewModel> test)
        {
            MainWindowViewModel vm = new MainWindowViewModel();
            try
            {
                test(vm);
            }
            finally
            {
                // Clearing AppActive makes BusResetHandler leave its loop at its next 100 ms poll,
                // even after a failed assert.
                Glb.AppActive = false;
            }
        }

        public virtual void Dispose()
        {
            // Recursive, because the tests leave files such as cur-61.bin and sysdata-N.bin here.
            Directory.Delete(Device, true);
        }
    }
}
