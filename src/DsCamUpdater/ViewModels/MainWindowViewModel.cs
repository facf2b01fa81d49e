/*
 * Drives a three-page camera firmware update wizard that the window binds to. Each bound property
 * raises a change notification so the view follows the state. Commands move PageIndex between
 * camera check, update and finalize. Camera detection goes through the shared CamControl instance
 * and fills the name, serial and version fields. Continue on a connected camera starts
 * ExecuteUpdate on a worker thread, which checks every update file's checksum before writing any
 * of them to the camera through CamUpdater. Dispose clears Glb.AppActive and shuts the application
 * down.
 */
using DsCamUpdater.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace DsCamUpdater.ViewModels
{
    public class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Page identifiers whose values 0, 1 and 2 are compared against PageIndex and used as the
        /// bounds when ChangePageNumber clamps it.
        /// </summary>
        enum EPageNumber
        {
            CameraCheck,
            Update,
            Finalize
        }

        EPageNumber m_ePageNumber = EPageNumber.CameraCheck;
        /// <summary>
        /// Stays null until GetUpdateFiles runs inside ExecuteUpdate, so UpdateDatas and the two
        /// file loops depend on that call having happened first.
        /// </summary>
        CamUpdater m_camUpdater = null;

        int m_pageIndex = 0;
        string m_cameraName = "";
        string m_bodyText = "Please connect camera.";
        string m_serialNo = "";
        string m_fwVersion = "";
        string m_fpgaVersion = "";
        bool m_isConnected = false;
        int m_fileCheckProgress = 0;
        int m_dataWriteProgress = 0;
        string m_fileCheckStatus = "";
        string m_dataWriteStatus = "";
        bool m_isFileChecked = false;
        bool m_isFileChecking = false;
        bool m_isDataWritten = false;
        bool m_isDataWritting = false;
        bool m_isUpdating = false;
        bool m_isSnackActive = false;
        string m_snackContent = "";

        //CommandDefine
        public ViewModelBase.DelegateCommand ContinueCommand { get; private set; }
        public ViewModelBase.DelegateCommand BackCommand { get; private set; }
        public ViewModelBase.DelegateCommand CancelCommand { get; private set; }
        public ViewModelBase.DelegateCommand ShowLicenseCommand { get; private set; }
        public ViewModelBase.DelegateCommand SnackOKCommand { get; private set; }

        //DataBind
        public int PageIndex
        {
            get
            {
                return m_pageIndex;
            }
            set
            {
                // Set only through ChangePageNumber, which keeps it between the CameraCheck and
                // Finalize values.
                m_pageIndex = value;
                this.RaisePropertyChanged("PageIndex");
            }
        }

        public string CameraName
        {
            get
            {
                return m_cameraName;
            }
            set
            {
                m_cameraName = value;
                this.RaisePropertyChanged("CameraName");
            }
        }

        public string BodyText
        {
            get
            {
                return m_bodyText;
            }
            set
            {
                m_bodyText = value;
                this.RaisePropertyChanged("BodyText");
            }
        }

        public string SerialNo
        {
            get
            {
                return m_serialNo;
            }
            set
            {
                m_serialNo = value;
                this.RaisePropertyChanged("SerialNo");
            }
        }

        public string FwVersion
        {
            get
            {
                return m_fwVersion;
            }
            set
            {
                m_fwVersion = value;
                this.RaisePropertyChanged("FwVersion");
            }
        }

        public string FpgaVersion
        {
            get
            {
                return m_fpgaVersion;
            }
            set
            {
                m_fpgaVersion = value;
                this.RaisePropertyChanged("FpgaVersion");
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_isConnected;
            }
            set
            {
                m_isConnected = value;
                this.RaisePropertyChanged("IsConnected");
            }
        }

        /// <summary>
        /// Passes straight through to the updater's collection, so reading or setting it before
        /// GetUpdateFiles dereferences the null m_camUpdater.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SystemData> UpdateDatas
        {
            get
            {
                return m_camUpdater.UpdateDatas;
            }
            set
            {
                m_camUpdater.UpdateDatas = value;
                this.RaisePropertyChanged("UpdateDatas");
            }
        }
            

        public int FileCheckProgress
        {
            get
            {
                return m_fileCheckProgress;
            }
            set
            {
                m_fileCheckProgress = value;
                this.RaisePropertyChanged("FileCheckProgress");
            }
        }

        public int DataWriteProgress
        {
            get
            {
                return m_dataWriteProgress;
            }
            set
            {
                m_dataWriteProgress = value;
                this.RaisePropertyChanged("DataWriteProgress");
            }
        }

        public string FileCheckStatus
        {
            get
            {
                return m_fileCheckStatus;
            }
            set
            {
                m_fileCheckStatus = value;
                this.RaisePropertyChanged("FileCheckStatus");
            }
        }

        public string DataWriteStatus
        {
            get
            {
                return m_dataWriteStatus;
            }
            set
            {
                m_dataWriteStatus = value;
                this.RaisePropertyChanged("DataWriteStatus");
            }
        }

        public bool IsFileChecked
        {
            get
            {
                return m_isFileChecked;
            }
            set
            {
                m_isFileChecked = value;
                this.RaisePropertyChanged("IsFileChecked");
            }
        }

        public bool IsFileChecking
        {
            get
            {
                return m_isFileChecking;
            }
            set
            {
                m_isFileChecking = value;
                this.RaisePropertyChanged("IsFileChecking");
            }
        }

        public bool IsDataWritten
        {
            get
            {
                return m_isDataWritten;
            }
            set
            {
                m_isDataWritten = value;
                this.RaisePropertyChanged("IsDataWritten");
            }
        }

        public bool IsDataWritting
        {
            get
            {
                return m_isDataWritting;
            }
            set
            {
                m_isDataWritting = value;
                this.RaisePropertyChanged("IsDataWritting");
            }
        }

        public bool IsUpdating
        {
            get
            {
                return m_isUpdating;
            }
            set
            {
                m_isUpdating = value;
                this.RaisePropertyChanged("IsUpdating");
            }
        }

        public bool IsSnackActive
        {
            get
            {
                return m_isSnackActive;
            }
            set
            {
                m_isSnackActive = value;
                this.RaisePropertyChanged("IsSnackActive");
            }
        }

        public string SnackContent
        {
            get
            {
                return m_snackContent;
            }
            set
            {
                m_snackContent = value;
                this.RaisePropertyChanged("SnackContent");
            }
        }

        //CreateCommand
        private void CreateCommand()
        {
            // Each command wraps a parameterless method; the constructor runs this before
            // ConnectCamera, so the commands exist before the first status text appears.
            this.ContinueCommand = new ViewModelBase.DelegateCommand(this.ExecuteContinueOperation);
            this.BackCommand = new ViewModelBase.DelegateCommand(this.ExecuteBackOperation);
            this.CancelCommand = new ViewModelBase.DelegateCommand(this.ExecuteCancelOperation);
            this.ShowLicenseCommand = new ViewModelBase.DelegateCommand(this.ExecuteShowLicense);
            this.SnackOKCommand= new ViewModelBase.DelegateCommand(this.ExecuteSnackOK);
        }

        //Command Execute
        private void ExecuteContinueOperation()
        {
            // The action depends on the current page, so one Continue button serves the whole
            // wizard.
            switch(PageIndex)
            {
                case (int)EPageNumber.CameraCheck:
                    // Moving to the update page requires a detected camera of the configured type;
                    // otherwise a snackbar message is shown and the page stays put.
                    if(IsConnected)
                    {
                        // ExecuteUpdate is async void and is not awaited, so the page switches at
                        // once while the update keeps running on a worker thread.
                        ExecuteUpdate();
                        ChangePageNumber(1);
                    }
                    else
                    {
                        SnackContent = "Please Connect Camera!";
                        IsSnackActive = true;
                    }
                    break;

                case (int)EPageNumber.Update:
                    ChangePageNumber(1);
                    break;

                // Dispose shuts the application down, so the page change that follows has no
                // visible effect.
                case (int)EPageNumber.Finalize:
                    Dispose();
                    ChangePageNumber(1);
                    break;

                default:break;
            }
        }

        /// <summary>
        /// Back on the first or last page closes the application, while on the update page it only
        /// steps back one page.
        /// </summary>
        private void ExecuteBackOperation()
        {
            switch(PageIndex)
            {
                case (int)EPageNumber.CameraCheck:
                    Dispose();
                    ChangePageNumber(-1);
                    break;
                case (int)EPageNumber.Update:
                    ChangePageNumber(-1);
                    break;
                case (int)EPageNumber.Finalize:
                    Dispose();
                    ChangePageNumber(-1);
                    break;
                default:break;
            }
        }

        private void ExecuteCancelOperation()
        {
            // On the first page Cancel acts as a retry of camera detection; on the update page it
            // asks for confirmation before closing the application.
            switch (PageIndex)
            {
                case (int)EPageNumber.CameraCheck:
                    ConnectCamera();
                    break;
                case (int)EPageNumber.Update:
                    if (MessageBox.Show("Are you sure to cancel update?", "attention", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        Dispose();
                    }
                    break;
                case (int)EPageNumber.Finalize:
                    Dispose();
                    break;
                default: break;
            }
        }

        //Common Command Execute
        private void ChangePageNumber(int num)
        {
            // Steps by the signed amount and then clamps, e.g. Continue on Finalize gives 2 + 1 =
            // 3, which is pulled back to 2, and Back on CameraCheck gives -1, which becomes 0.
            PageIndex += num;

            if(PageIndex > (int)EPageNumber.Finalize)
            {
                PageIndex = (int)EPageNumber.Finalize;
            }
            else if(PageIndex < (int)EPageNumber.CameraCheck)
            {
                PageIndex = (int)EPageNumber.CameraCheck;
            }
        }

        private void ExecuteShowLicense()
        {
            // Hands a fixed web address to Process.Start, which opens it with the system's default
            // handler.
            Process.Start("https://www.camera-vendor.example/contact");
        }

        /// <summary>
        /// Order matters: the active flag and default parameters must be set before ConnectCamera,
        /// because CheckConnectedCamera reads AppParam.xmlParam to find the expected camera type.
        /// </summary>
        public MainWindowViewModel()
        {
            Glb.AppActive = true;

            AppParam.InitDefaultParam();
            CreateCommand();
            ConnectCamera();
        }


        /// <summary>
        /// Clearing Glb.AppActive makes the CheckDevice loop skip its polling work, and Shutdown
        /// then ends the application, so nothing is usable after this call.
        /// </summary>
        public void Dispose()
        {
            Glb.AppActive = false;
            GC.Collect();
            App.Current.Shutdown();
        }

        //CameraControl
        public bool ConnectCamera()
        {
            // The result is stored in IsConnected and also returned; it is true only when a device
            // answers and its product id matches the configured camera type.
            bool ret = false;
            CamControl camControl = CamControl.Instance;
            camControl.DeviceOpen();

            // Gives the freshly opened device a short pause before its connection status is read.
            System.Threading.Thread.Sleep(100);

            if (camControl.GetConnectStatus())
            {
                IsConnected = ret = CheckConnectedCamera();
            }
            else
            {
                IsConnected = false;
                ClearText();
            }

            // Runs without being awaited, so this method returns before any bus-reset handling and
            // its follow-up re-detection have finished.
            CheckBusReset();
            return ret;
        }

        /// <summary>
        /// Polls the device forever on a thread-pool thread, so the awaited task never completes;
        /// each pass with the app active waits 200 ms and refreshes the displayed camera details,
        /// leaving IsConnected unchanged.
        /// </summary>
        public async void CheckDevice()
        {
            CamControl camControl = CamControl.Instance;

            await Task.Run(() =>
            {
                for (;;)
                {
                    if (Glb.AppActive)
                    {
                        camControl.WatchDevice();
                        System.Threading.Thread.Sleep(200);

                        if (camControl.GetConnectStatus())
                        {
                            CheckConnectedCamera();
                        }
                        else
                        {
                            ClearText();
                        }
                    }
                }
            });
        }

        public void ExecuteSnackOK()
        {
            IsSnackActive = false;
            SnackContent = "";
        }

        /// <summary>
        /// The blocking BusResetHandler call runs on a worker thread; the code after the await
        /// reopens the device only when that call reports a reset, then re-detects the camera
        /// exactly as ConnectCamera does.
        /// </summary>
        private async void CheckBusReset()
        {
            bool resetFlag = false;
            CamControl camControl = CamControl.Instance;

            await Task.Run(() =>
            {
                resetFlag = camControl.BusResetHandler();
            }
            );


            if (resetFlag)
            {
                camControl.DeviceOpen();
                if (camControl.GetConnectStatus())
                {
                    IsConnected = CheckConnectedCamera();
                }
                else
                {
                    IsConnected = false;
                    ClearText();
                }
            }
        }

        /// <summary>
        /// Resets the camera details to empty and restores the connect prompt, which is also the
        /// initial BodyText value.
        /// </summary>
        private void ClearText()
        {
            this.CameraName = "";
            this.SerialNo = "";
            this.FwVersion = "";
            this.FpgaVersion = "";
            this.BodyText = "Please connect camera.";
            this.SnackContent = "";
        }

        /// <summary>
        /// Fills CameraName from the configured camera type, then accepts the attached device only
        /// if its product id equals that type; on a match it reads 14 bytes from the camera and
        /// decodes the serial number and two version strings.
        /// </summary>
        private bool CheckConnectedCamera()
        {
            bool ret;

            // An unlisted type hits the default case and leaves CameraName at whatever it held
            // before.
            switch (AppParam.xmlParam.CamInfo.CamType)
            {
                case AppParam.ECamType.DSRi2:
                    this.CameraName = "DS-Ri2";
                    break;
                case AppParam.ECamType.DSQi2:
                    this.CameraName = "DS-Qi2";
                    break;
                case AppParam.ECamType.DSFi3:
                    this.CameraName = "DS-Fi3";
                    break;
                case AppParam.ECamType.DS10:
                    this.CameraName = "Digital Sight 10";
                    break;
                default:
                    break;
            }

            // The configured enum value is cast to short and compared with the device's product
            // id, so the enum values must equal the product ids.
            if (Glb.st_Version.wProductId == (short)AppParam.xmlParam.CamInfo.CamType)
            {
                CamControl camControl = CamControl.Instance;
                byte[] bytes = new byte[14];

                this.BodyText = this.CameraName + " is connected.";

                camControl.GetCurValue(ref bytes, 61, 14);

                this.SerialNo = "";
                this.FwVersion = "";
                this.FpgaVersion = "";

                // Bytes 0 to 3 form one unsigned integer shown as at least ten zero-padded digits,
                // e.g. 1234 becomes "0000001234".
                this.SerialNo = string.Format("{0:0000000000}", BitConverter.ToUInt32(bytes, 0));
                this.FwVersion = bytes[7].ToString("X") + "." + bytes[6].ToString("X") + "." + bytes[5].ToString("X") + "." + bytes[4].ToString("X");
                this.FpgaVersion = bytes[11].ToString("X") + "." + bytes[10].ToString("X") + "." + bytes[9].ToString("X") + "." + bytes[8].ToString("X");

                ret = true;
            }
            else
            {
                this.BodyText = "Please connect " + this.CameraName + ".";
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Runs both phases on a worker thread: file checking must succeed before any data is
        /// written, and a failure in either phase sets the failure text, clears IsUpdating and
        /// stops.
        /// </summary>
        public async void ExecuteUpdate()
        {
            await Task.Run(() =>
            {
                IsUpdating = true;

                //----- File Check -----
                this.BodyText = "Prepare update...";  
                System.Threading.Thread.Sleep(500);

                this.IsFileChecking = true;
                this.FileCheckProgress = 0;

                // Must run before CheckUpdateFiles, because it assigns the updater whose
                // UpdateDatas list both file loops read.
                this.GetUpdateFiles();

                this.BodyText = "Checking update files...";
                this.IsFileChecked = this.CheckUpdateFiles();

                this.IsFileChecking = false;

                // A failed check resets the progress to 0, and IsFileChecked stays false, so the
                // write phase is never reached.
                if(this.IsFileChecked)
                {
                    this.FileCheckProgress = 100;
                }
                else
                {
                    this.FileCheckProgress = 0;
                    this.BodyText = "Checking update files failed.";
                    IsUpdating = false;
                    return;
                }

                //----- Firmware Update -----
                this.BodyText = "Updating camera...";

                this.IsDataWritting = true;

                // The per-file increments can leave progress below 100 through integer division,
                // so a successful run sets it to 100 explicitly.
                this.IsDataWritten = WriteUpdateFiles();

                this.IsDataWritting = false;

                if(this.IsDataWritten)
                {
                    this.DataWriteProgress = 100;
                }
                else
                {
                    this.DataWriteProgress = 0;
                    this.BodyText = "Updating camera failed.";
                    IsUpdating = false;
                    return;
                }

                this.BodyText = "Updating camera completed.";
                IsUpdating = false;
            }
            );
        }

        /// <summary>
        /// Takes the shared CamUpdater instance; its UpdateDatas list names the files to check and
        /// write.
        /// </summary>
        private void GetUpdateFiles()
        {
            m_camUpdater = CamUpdater.Instance;
        }

        /// <summary>
        /// Checks the files in list order and stops at the first missing or invalid one, leaving
        /// its error message in FileCheckStatus; it returns true only when every file passes.
        /// </summary>
        private bool CheckUpdateFiles()
        {
            bool ret = true;
            int progressCount;

            // Each file adds this amount twice, once after it is found and once after it is
            // verified, e.g. three files give 100 / 3 / 2 = 16 per step and 96 in total. An empty
            // list makes the division throw.
            progressCount = 100 / this.UpdateDatas.Count / 2;
            Uri baseUri = new Uri(Assembly.GetExecutingAssembly().Location);

            foreach (SystemData uptData in UpdateDatas)
            {
                System.Threading.Thread.Sleep(200);
                // Relative resolution replaces the assembly's file name, so the file is looked up
                // in a SysData folder beside the executable, e.g. C:\App\Updater.exe gives
                // C:\App\SysData\a.bin.
                string fileName = new Uri(baseUri, "./SysData/" + uptData.FileName).LocalPath;
                this.FileCheckStatus = "check SysData/" + uptData.FileName;

                if (File.Exists(fileName))
                {
                    System.Threading.Thread.Sleep(100);
                    this.FileCheckProgress += progressCount;

                    ret = this.VerifyFile(fileName);

                    if(ret)
                    {
                        this.FileCheckStatus = "SysData/" + uptData.FileName + " is valid.";
                    }
                    else
                    {
                        this.FileCheckStatus = "Error : SysData/" + uptData.FileName + " is invalid.";
                        return false;
                    }
                }
                else
                {
                    this.FileCheckStatus = "Error : cannot open SysData/" + uptData.FileName + ".";
                    return false;
                }

                this.FileCheckProgress += progressCount;
            }

            this.FileCheckStatus = "file checked.";
            return ret;
        }

        /// <summary>
        /// Returns true only when the stored checksum equals the 32-bit sum of the payload; any
        /// read error is caught and treated as an invalid file.
        /// </summary>
        private bool VerifyFile(string fileName)
        {
            bool ret = false;
            uint fileSum = 0;
            int bufSize = 0;
            byte[] buf = null;
            uint calcSum = 0;

            try
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        // The first two 32-bit header values are skipped; the third gives the
                        // payload length in bytes and the fourth the expected checksum.
                        reader.ReadInt32();
                        reader.ReadInt32();

                        bufSize = reader.ReadInt32();
                        fileSum = reader.ReadUInt32();

                        buf = reader.ReadBytes(bufSize);

                        // Adds the payload as 32-bit words with wraparound and ignores any bytes
                        // left over after the last whole word, e.g. payload bytes 01 00 00 00 02
                        // 00 00 00 sum to 3.
                        for (int i = 0; i < bufSize / 4; i++)
                        {
                            calcSum += BitConverter.ToUInt32(buf, 4 * i);
                        }

                        if(fileSum == calcSum)
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch
            {
                // a file shorter than its header says is invalid
            }
            return ret;
        }

        /// <summary>
        /// Writes the files in list order through the updater and stops at the first missing file
        /// or failed write, so earlier files may already be on the camera when it returns false.
        /// </summary>
        private bool WriteUpdateFiles()
        {
            bool ret = true;
            int progressCount;
            int num = 1;

            // Each written file adds this amount, e.g. three files give 33 each and 99 in total,
            // and the caller then sets 100 after success.
            progressCount = 100 / this.UpdateDatas.Count;
            Uri baseUri = new Uri(Assembly.GetExecutingAssembly().Location);

            foreach (SystemData uptData in UpdateDatas)
            {
                System.Threading.Thread.Sleep(200);
                string fileName = new Uri(baseUri, "./SysData/" + uptData.FileName).LocalPath;
                // num counts from 1, so the status reads e.g. "( 2 / 3 )" while the second of
                // three files is written.
                DataWriteStatus = "updating firmware ( " + num.ToString() + " / " + this.UpdateDatas.Count.ToString() + " )";

                if (File.Exists(fileName))
                {
                    System.Threading.Thread.Sleep(100);
                    // Each entry's FileType is passed along with its path, so the updater knows
                    // what kind of data it is writing.
                    ret = m_camUpdater.WriteSystemData(uptData.FileType, fileName);

                    if (!ret)
                    {
                        this.DataWriteStatus = "Error : update failed. file path [SysData/" + uptData.FileName + "].";
                        return false;
                    }
                }
                else
                {
                    this.DataWriteStatus = "Error : cannot open SysData/" + uptData.FileName + ".";
                    return false;
                }

                this.DataWriteProgress += progressCount;
                num++;
            }

            DataWriteStatus = "update succeeded.";
            return ret;
        }
    }
}
