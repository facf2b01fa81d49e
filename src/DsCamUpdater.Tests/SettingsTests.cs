using System.IO;
using System.Reflection;
using DsCamUpdater.Models;
using Xunit;

// The tests share AppParam, CamControl.Instance, CamUpdater.Instance and Glb: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DsCamUpdater.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// This is the settings file AppParam loads, beside the built assembly. The test overwrites
        /// it, so it must be put back.
        /// </summary>
        static readonly string IniPath =
            Path.Combine(Path.GetDirectoryName(typeof(AppParam).Assembly.Location), "Settings", "AppIni.xml");

        [Fact]
        public void InitDefaultParam_LoadsSettingsFileElseKeepsDefaults()
        {
            // The shipped content is kept so the finally block restores it even when an assert
            // fails.
            string shipped = File.ReadAllText(IniPath);
            try
            {
                // The outer SystemData element holds the list, and each inner one is a single file
                // entry.
                File.WriteAllText(IniPath,
                    "<Param><CamInfo><CamType>DSFi3</CamType></CamInfo><SystemData>" +
                    "<SystemData><FileType>file02</FileType><FileName>fw.bin</FileName></SystemData>" +
                    "<SystemData><FileType>file15</FileType><FileName>fpga.bin</FileName></SystemData>" +
                    "</SystemData></Param>");
                AppParam.InitDefaultParam();
                Assert.True(AppParam.XmlLoadEnd);
                Assert.Equal(AppParam.ECamType.DSFi3, AppParam.xmlParam.CamInfo.CamType);
                Assert.Equal(new[] { "file02 fw.bin", "file15 fpga.bin" }, Entries());

                // held by a reader that lets others only read, as a read-only file does: still read
                using (new FileStream(IniPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Loading succeeds while another stream allows only reading. So
                    // InitDefaultParam must open the file asking for read access only.
                    AppParam.InitDefaultParam();
                    Assert.True(AppParam.XmlLoadEnd);
                }

                // unreadable, then missing: the defaults stay
                File.WriteAllText(IniPath, "<Param><CamInfo>");
                // Truncated XML must not throw. It leaves XmlLoadEnd false and the defaults in
                // place.
                AppParam.InitDefaultParam();
                AssertDefaults();

                File.Delete(IniPath);
                AppParam.InitDefaultParam();
                AssertDefaults();
            }
            finally
            {
                File.WriteAllText(IniPath, shipped);
            }
        }

        static void AssertDefaults()
        {
            // The defaults are camera DS10 and a single entry, file01 name.bin.
            Assert.False(AppParam.XmlLoadEnd);
            Assert.Equal(AppParam.ECamType.DS10, AppParam.xmlParam.CamInfo.CamType);
            Assert.Equal(new[] { "file01 name.bin" }, Entries());
        }

        static string[] Entries()
        {
            // Each entry reads "type name", for example "file02 fw.bin".
            return System.Array.ConvertAll(AppParam.xmlParam.SystemData, d => d.FileType + " " + d.FileName);
        }
    }
}
