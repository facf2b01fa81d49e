/*
 * Wraps a single DeviceControl behind the Instance singleton and turns application requests into
 * USB transfers. These are class-specific GET_CUR control reads for status and current values, and
 * one bulk-out transfer per file for writing data to the camera. Every operation that talks to the
 * device first checks IsDeviceOpened and returns early if the camera is not open. Shared flags in
 * Glb mark a data write in progress and keep the bus reset handler from being registered more than
 * once. DeviceOpen and UsbReset reopen the connection.
 */
using System;
using System.IO;
using System.Threading;

namespace DsCamUpdater.Models
{
    public class CamControl
    {
        private CamControl()
        {
            m_Device = new DeviceControl();

            m_hStallEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

            // Vendor イベント用スレッド
            m_hVendorThread       = IntPtr.Zero;
            m_dwVendorThreadId    = 0;
        }

        /// <summary>
        /// Created once when the type is initialized, which also creates the DeviceControl and the
        /// stall event.
        /// </summary>
        public static CamControl Instance { get; } = new CamControl();

        public void MainWindowClosing()
        {
            m_Device.CloseDevice(false);
        }

        // カメラとの接続状態を取得
        public bool GetConnectStatus()
        {
            if (m_Device.IsDeviceOpened() == false)
            {
                return false;
            }
            return true;
        }

        public void WatchDevice()
        {
            m_Device.WatchDevice();
        }

        #region ------ { UVC 

        // エラー情報取得
        public void GetErrorCode()
        {
            Boolean ret = true;
            Byte bmRequestType, bRequest;
            UInt16 wIndex, wValue, wLength;

            Byte[] ucBuf = new Byte[4];                                      // For buffer

            if( m_Device.IsDeviceOpened() == false ) { return; }


            // In the USB setup packet layout, 0xC1 is a device-to-host, class-specific request
            // addressed to an interface.
            bmRequestType = 0xC1;                                             // Get Value
            bRequest = (byte)BREQUEST.GET_CUR;

            // Here the control selector goes in wValue and interface 0 in wIndex. Only one byte is
            // requested, even though the buffer holds four.
            wValue  = 5;                                                   // Control Selector
            wIndex  = (0 << 8) | 0;
            wLength = 1;                                                   // Data Length

            ret = m_Device.ReadVendor(bmRequestType, bRequest, wValue, wIndex, wLength, ref ucBuf);

            if (ret == false)
            {
                // On a failed read the previously stored status is left unchanged.
                return;
            }

            Glb.st_LastErrorInfo.dwCamaraStatus = ucBuf[0];
        }

        // カレント値を読み込む
        public void GetCurValue(// 取得データを格納する配列
                                ref byte[] buf, 
                                // 取得する内容を指定する
                                ushort selector,
                                // データサイズを指定する
                                ushort length)
        {
            Boolean ret = true;
            if (m_Device.IsDeviceOpened() == false) { return; }

            byte bmRequestType = 0xC1;
            byte bRequest = (byte)BREQUEST.GET_CUR;

            // Unlike GetErrorCode, wValue is fixed at 1 and the caller's selector travels in
            // wIndex.
            ushort wValue = 1;
            ushort wIndex = selector;
            ushort wLength = length;

            // The caller's array is replaced by a new one of exactly length bytes, so its previous
            // contents and size do not matter. When the device is not open, buf is left as passed.
            buf = new byte[wLength];

            ret = m_Device.ReadVendor(bmRequestType, bRequest, wValue, wIndex, wLength, ref buf);
        }

        // 系統、調色、アンチシェイク、キャリブレーションデータ書込み
        public int StartSysDataWrite( /*書き込みたいエンドポイント*/ushort wIndex                 , 
                                      /*書き込みたいファイルパス*/string filePath      ) 
        {  

            // Return codes: -1 means the device is not open or the file is unusable, -2 means the
            // bulk transfer failed, and 0 means success.
            if (m_Device.IsDeviceOpened() == false) { return -1; }

            // Set only around the transfer, marking a data write in progress.
            Glb.m_bSysDataWritingFlag = true;

            int result = SendBulk(wIndex, filePath);

            Glb.m_bSysDataWritingFlag = false;

            return result;
        }

        // カメラから切断したときにVendorスレッドを解除 
        // 切断後に成功/失敗したら、呼ぶ
        public unsafe void StopVendorThread()
        {
            if (m_hVendorThread != IntPtr.Zero)
            {
            }
            bool ret = false;

            if (ret == true)
            {
                m_hVendorThread = IntPtr.Zero;
                m_dwVendorThreadId = 0;
            }
        }
        #endregion ------ UVC 

        #region ------ { USB 

        // バルクアウト送信サブ関数 (ファイルデータ書込み)
        // [引数]
        // index        : 送信先のend_point
        // strPathFile  : 送信するファイルのパス
        private int SendBulk(ushort index,                      // Endpoint
                              string strPathFile
                             )

        {
            int readSize;
            int dataSize = 0;
            byte[] pWriteData;
            bool ret = false;

            // Open File
            FileStream fsWriteFile = null;

            try
            {
                // A file that cannot be opened is reported as -1, the same code used for an empty
                // file.
                fsWriteFile = new FileStream(strPathFile, FileMode.Open, FileAccess.Read);
            }
            catch 
            {
                if (fsWriteFile != null)
                    fsWriteFile.Close();
                
                return -1;
            }

            FileInfo file = new FileInfo(strPathFile);
            // The whole file is read into one buffer and sent in a single BulkOut, so a 1,024-byte
            // file becomes one 1,024-byte transfer to endpoint index.
            dataSize = (int)file.Length;

            // Read Buffer
            pWriteData = new byte[dataSize];
            readSize = fsWriteFile.Read(pWriteData,
                                      0, 
                                      dataSize);

            // File Close
            fsWriteFile.Close();


            // Rejects an empty file before any transfer is attempted.
            if (readSize < 1)
            {
                pWriteData = null;
                return -1;
            }

            ret = m_Device.BulkOut(ref pWriteData, (uint)dataSize, index);

            pWriteData = null;
            if (ret == false)
            {
                return -2;
            }

            return 0;
        }

        #endregion ------ USB 

        #region ------ { USB /Other

        // カメラと再接続
        public void DeviceOpen()
        {
            // ここ、中でスレッド閉じる
            m_Device.CloseDevice(true);

            // Always closes before opening, so the same call serves as both connect and reconnect.
            m_Device.OpenDevice();
        }

        #endregion ------ USB /Other

        #region ------ {USB/ BusReset

        public void UsbReset() 
        {
            if( m_Device.IsDeviceOpened() == true ) 
            {
            }
            else
            {
                // Opens only when no connection exists; an open device is left as it is.
                m_Device.OpenDevice();
            }
        }

        public bool BusResetHandler()
        {
            bool ret = false;

            // The flag makes registration happen once. Later calls return false without reaching
            // DeviceControl until StopBusResetHandler clears it.
            if (Glb.ResetHandleEnable == false)
            {
                Glb.ResetHandleEnable = true;
                ret = m_Device.BusResetHandler();
            }

            return ret;
        }

        private void StopBusResetHandler()
        {
            Glb.ResetHandleEnable = false;

        }

        #endregion ------ USB /BusReset

        #region ------ { enum

        private enum BREQUEST : byte
        {
            SET_CUR = 0x01,
            SET_SIZE = 0x08,
            /// <summary>
            /// GET requests carry the high bit; GET_CUR is the only one used in this class.
            /// </summary>
            GET_CUR = 0x81,
            GET_MIN = 0x82,
            GET_MAX = 0x83,
            GET_DEF = 0x84,
            GET_RES = 0x85,
            GET_LEN = 0x86,
            GET_INFO = 0x87,
            GET_SIZE = 0x88
        }

        public enum ERROR : byte
        {
            NO_ERROR = 0x00,
            WRONG_STATE = 0x02,
            OUT_OF_RANGE = 0x04,
            INVALID_CONTROL = 0x06,
            INVALID_REQUEST = 0x07,
            FAILURE = 0xFF
        }

        #endregion ------ enum


        #region ------ { Member variable

        private DeviceControl m_Device;

        public IntPtr m_hVendorThread;

        public UInt16 m_dwVendorThreadId;

        static private EventWaitHandle m_hStallEvent;

        #endregion ------ Member variable
    }
}
