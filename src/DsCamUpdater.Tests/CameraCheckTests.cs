using System.IO;
using System.Threading;
using DsCamUpdater.Models;
using Xunit;

namespace DsCamUpdater.Tests
{
    public class CameraCheckTests : CameraTestBase
    {
        /// <summary>
        /// Product ids for Plug. Only DS10 is the camera the settings ask for, so plugging DSRi2
        /// counts as another camera and does not connect.
        /// </summary>
        const int DS10 = 0x7016, DSRi2 = 0x7012;

        [Fact]
        public void ConfiguredCameraPlugged_ShowsSerialAndVersions()
        {
            Plug(DS10);
            WithViewModel(vm =>
            {
                Assert.True(vm.IsConnected);
                Assert.Equal("Digital Sight 10", vm.CameraName);
                Assert.Equal("Digital Sight 10 is connected.", vm.BodyText);
                // The serial shows as ten zero-padded decimal digits (1234567 gives 0001234567).
                // Each version shows as its four bytes in hex, highest first (0x020A0010 gives
                // 2.A.0.10).
                Assert.Equal("0001234567", vm.SerialNo);
                Assert.Equal("1.2.3.4", vm.FwVersion);
                Assert.Equal("2.A.0.10", vm.FpgaVersion);

                // the driver leaves the vendor read pending: its answer is read once it completes
                WriteCurrent61(42, 0x01020305, 0x020A0011);
                // With the read held pending, ConnectCamera must still wait for the answer. The
                // asserts below show the new values, not the ones read at start-up.
                File.WriteAllText(Path.Combine(Device, "pending"), "");
                // Reconnecting on an open camera must pick up the new wIndex 61 data.
                vm.ConnectCamera();
                Assert.Equal("0000000042", vm.SerialNo);
                Assert.Equal("1.2.3.5", vm.FwVersion);
            });
        }

        [Fact]
        public void AnotherCameraPlugged_AsksForConfiguredOne()
        {
            Plug(DSRi2);
            WithViewModel(vm =>
            {
                Assert.False(vm.IsConnected);
                Assert.Equal("Please connect Digital Sight 10.", vm.BodyText);
                Assert.Equal("", vm.SerialNo);
            });
        }

        [Fact]
        public void NoCamera_AsksForOne_ThenCheckAgainFindsItPlugged()
        {
            WithViewModel(vm =>
            {
                Assert.False(vm.IsConnected);
                Assert.Equal("Please connect camera.", vm.BodyText);
                Assert.Equal("", vm.CameraName);

                Plug(DS10, serial: 42);
                // This is called on the test thread, so the new state is seen as soon as it
                // returns.
                vm.ConnectCamera(); // what Cancel runs on the camera-check page
                Assert.True(vm.IsConnected);
                Assert.Equal("Digital Sight 10 is connected.", vm.BodyText);
                Assert.Equal("0000000042", vm.SerialNo);
            });
        }

        [Fact]
        public void BusReset_OpensAndShowsCameraAgain()
        {
            Plug(DS10);
            WithViewModel(vm =>
            {
                Assert.Equal("1.2.3.4", vm.FwVersion);

                // the camera comes back from its reset with other versions; its former handle is gone
                WriteCurrent61(1234567, 0x01020305, 0x020A0011);
                File.WriteAllText(Path.Combine(Device, "busreset"), "");

                // The reset is handled by the background bus reset watch, so the test polls for up
                // to 5 s instead of asserting at once.
                Assert.True(SpinWait.SpinUntil(() => vm.FpgaVersion == "2.A.0.11", 5000));
                Assert.Equal("1.2.3.5", vm.FwVersion);
                Assert.True(vm.IsConnected);
                // The reset file is gone once the reset has been handled, so one reset is handled
                // only once.
                Assert.False(File.Exists(Path.Combine(Device, "busreset")));
            });
        }

        [Fact]
        public void MainWindowClosing_ReleasesCamera()
        {
            Plug(DS10);
            WithViewModel(vm =>
            {
                Assert.True(vm.IsConnected);
                CamControl.Instance.MainWindowClosing(); // what Window_Closing runs once the window closes

                byte[] buf = null;
                CamControl.Instance.GetCurValue(ref buf, 61, 12);
                // After closing, the read gives twelve zero bytes, not the values last read from
                // the camera.
                Assert.Equal(new byte[12], buf);
            });
        }
    }
}
