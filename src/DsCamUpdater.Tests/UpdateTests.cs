using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using DsCamUpdater.Models;
using DsCamUpdater.ViewModels;
using Xunit;

namespace DsCamUpdater.Tests
{
    public class UpdateTests : CameraTestBase
    {
        // SysData/ beside DsCamUpdater.exe
        static readonly string SysData = Path.Combine(Path.GetDirectoryName(typeof(CamUpdater).Assembly.Location), "SysData");

        public UpdateTests()
        {
            // The folder may be missing from the build output. Only the upd-*.bin files written
            // here are removed afterwards.
            Directory.CreateDirectory(SysData);
        }

        // two ints, the data size, the sum of the data's uint32 words, then the data
        static byte[] WriteUpdateFile(string name, uint[] words, uint sumOffset = 0)
        {
            MemoryStream file = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(file))
            {
                // The sum wraps modulo 2^32, since C# is unchecked by default. For { 0xFFFFFFF0,
                // 0x20, 7 } it is 0x17. A non-zero sumOffset makes the stored sum wrong by that
                // much.
                uint sum = sumOffset;
                foreach (uint word in words) sum += word;
                writer.Write(0x44534355);
                writer.Write(1);
                // Data size in bytes: three words give 12.
                writer.Write(words.Length * 4);
                writer.Write(sum);
                foreach (uint word in words) writer.Write(word);
            }
            // The whole file, header included, is returned so the camera's copy can be compared
            // byte for byte.
            byte[] bytes = file.ToArray();
            File.WriteAllBytes(Path.Combine(SysData, name), bytes);
            return bytes;
        }

        static void List(params SystemData[] files)
        {
            // CamUpdater.Instance is shared, so each test sets its own list before updating.
            CamUpdater.Instance.UpdateDatas = new ObservableCollection<SystemData>(files);
        }

        static SystemData Entry(AppParam.FileType type, string name)
        {
            return new SystemData { FileType = type, FileName = name };
        }

        // Continue on the camera-check page, then wait for the update that it starts on Task.Run
        static void ContinueToUpdate(MainWindowViewModel vm)
        {
            using (ManualResetEventSlim ended = new ManualResetEventSlim())
            {
                // Only the fall of IsUpdating to false ends the wait. Continue returns before the
                // update does.
                PropertyChangedEventHandler onChange = (s, e) =>
                {
                    if (e.PropertyName == "IsUpdating" && !vm.IsUpdating) ended.Set();
                };
                // Subscribed before Continue so a quick update's change is not missed.
                vm.PropertyChanged += onChange;
                vm.ContinueCommand.Execute(null);
                // The switch to page 1 happens before Continue returns. The update result comes
                // later.
                Assert.Equal(1, vm.PageIndex);
                // A hung update fails the test after 30 s instead of blocking the run.
                Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
                vm.PropertyChanged -= onChange;
            }
        }

        [Fact]
        public void Update_ChecksAndWritesEachFileToCamera_ThenFinalizePage()
        {
            Plug(0x7016);
            // The sum of these words overflows and wraps to 0x17.
            byte[] firmware = WriteUpdateFile("upd-fw.bin", new uint[] { 0xFFFFFFF0, 0x20, 7 });
            byte[] fpga = WriteUpdateFile("upd-fpga.bin", new uint[] { 0x12345678 });
            WithViewModel(vm =>
            {
                List(Entry(AppParam.FileType.file02, "upd-fw.bin"), Entry(AppParam.FileType.file05, "upd-fpga.bin"));
                ContinueToUpdate(vm);

                Assert.Equal("Updating camera completed.", vm.BodyText);
                Assert.Equal("file checked.", vm.FileCheckStatus);
                Assert.Equal("update succeeded.", vm.DataWriteStatus);
                Assert.Equal(100, vm.FileCheckProgress);
                Assert.Equal(100, vm.DataWriteProgress);
                // sysdata-N.bin takes N from the file type (file02 gives 2, file05 gives 5). The
                // camera gets the whole file, header and all.
                Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(Device, "sysdata-2.bin")));
                Assert.Equal(fpga, File.ReadAllBytes(Path.Combine(Device, "sysdata-5.bin")));

                vm.ContinueCommand.Execute(null);
                Assert.Equal(2, vm.PageIndex);
            });
        }

        [Fact]
        public void Update_StopsBeforeWritingOnMissingOrInvalidFile()
        {
            Plug(0x7016);
            WriteUpdateFile("upd-ok.bin", new uint[] { 1, 2 });
            WriteUpdateFile("upd-bad.bin", new uint[] { 1, 2 }, sumOffset: 1);
            WithViewModel(vm =>
            {
                // The first file is valid but is still not written. Every file is checked before
                // any write.
                List(Entry(AppParam.FileType.file01, "upd-ok.bin"), Entry(AppParam.FileType.file02, "upd-missing.bin"));
                ContinueToUpdate(vm);
                Assert.Equal("Checking update files failed.", vm.BodyText);
                Assert.Equal("Error : cannot open SysData/upd-missing.bin.", vm.FileCheckStatus);
                Assert.Equal(0, vm.FileCheckProgress);
                Assert.False(File.Exists(Path.Combine(Device, "sysdata-1.bin")));

                // Back returns to the camera-check page so Continue can start another update.
                vm.BackCommand.Execute(null);
                Assert.Equal(0, vm.PageIndex);

                List(Entry(AppParam.FileType.file01, "upd-ok.bin"), Entry(AppParam.FileType.file02, "upd-bad.bin"));
                ContinueToUpdate(vm);
                Assert.Equal("Checking update files failed.", vm.BodyText);
                Assert.Equal("Error : SysData/upd-bad.bin is invalid.", vm.FileCheckStatus);
                Assert.False(File.Exists(Path.Combine(Device, "sysdata-1.bin")));
            });
        }

        [Fact]
        public void Update_CameraGoneBeforeWriting_Fails()
        {
            Plug(0x7016);
            WriteUpdateFile("upd-fw.bin", new uint[] { 1, 2 });
            WithViewModel(vm =>
            {
                List(Entry(AppParam.FileType.file02, "upd-fw.bin"));
                // Removing the product file after connecting makes the camera vanish. Checking
                // still passes, and only the write fails.
                File.Delete(Path.Combine(Device, "product"));
                ContinueToUpdate(vm);

                Assert.Equal("file checked.", vm.FileCheckStatus);
                Assert.Equal("Updating camera failed.", vm.BodyText);
                Assert.Equal("Error : update failed. file path [SysData/upd-fw.bin].", vm.DataWriteStatus);
                Assert.Equal(0, vm.DataWriteProgress);
            });
        }

        [Fact]
        public void NoCamera_ContinueShowsSnack_SnackOKClearsIt()
        {
            WithViewModel(vm =>
            {
                // With no camera, Continue stays on page 0 and shows a snack instead of updating.
                vm.ContinueCommand.Execute(null);
                Assert.Equal(0, vm.PageIndex);
                Assert.True(vm.IsSnackActive);
                Assert.Equal("Please Connect Camera!", vm.SnackContent);

                vm.SnackOKCommand.Execute(null);
                Assert.False(vm.IsSnackActive);
                Assert.Equal("", vm.SnackContent);
            });
        }

        public override void Dispose()
        {
            // Only the files these tests wrote are removed. The SysData folder and any other files
            // stay.
            foreach (string file in Directory.GetFiles(SysData, "upd-*.bin")) File.Delete(file);
            base.Dispose();
        }
    }
}
