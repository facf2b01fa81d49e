/*
 * Keeps one shared list of update entries, copied from the settings when first used, and passes
 * file writes on to the camera control singleton.
 */
using System.Collections.ObjectModel;

namespace DsCamUpdater.Models
{
    public class CamUpdater
    {
        private CamUpdater()
        {
            // 設定ファイルに記載された更新ファイル
            UpdateDatas = new ObservableCollection<SystemData>(AppParam.xmlParam.SystemData);
        }

        public static CamUpdater Instance { get; } = new CamUpdater();

        public ObservableCollection<SystemData> UpdateDatas { get; set; }

        // 更新ファイルをカメラへ書き込む
        public bool WriteSystemData(AppParam.FileType fileType, string path)
        {
            // Any nonzero result from the camera call counts as failure.
            return CamControl.Instance.StartSysDataWrite((ushort)fileType, path) == 0;
        }
    }
}
