/*
 * One XML-serialized data entry pairing a FileType with a file name.
 */
namespace DsCamUpdater.Models
{
    public class SystemData
    {
        public AppParam.FileType FileType { get; set; }
        public string FileName { get; set; }
    }
}
