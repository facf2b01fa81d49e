/*
 * Talks to a USB device driver through the Windows SetupAPI and DeviceIoControl, finding it by a
 * fixed device interface class GUID. OpenDevice finds the first present interface of that class,
 * opens its device path and stores the handle in gHandle, which every public Get/Set wrapper then
 * passes on. Each wrapper sizes its buffers, mostly from USBInterfaceDef structures, and calls an
 * underscore helper. The helper builds an IOCTL code with CTL_CODE, sends it through
 * ExDeviceIoControl and returns 0 on success, the Win32 last error on failure, or 0x06 when the
 * handle is -1. ExDeviceIoControl waits for any pending request, so callers get a finished result.
 * OpenDevice must succeed before any other request, and GetDeviceCount and WatchDeviceConnection
 * poll presence and close the handle once no device is found.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Windows.Forms;

namespace DsCamUpdater.Models
{
    /// <summary>
    /// Holds one driver handle at a time in gHandle. An instance is not tied to any device until
    /// OpenDevice() has run, and every request method reads gHandle at call time, so reopening
    /// redirects all later calls.
    /// </summary>
    public class USBInterface
    {
        /// <summary>
        /// Device interface class passed to SetupDiGetClassDevs and SetupDiEnumDeviceInterfaces in
        /// both OpenDevice and GetDeviceCount. It is a field rather than a constant because those
        /// calls take it by ref.
        /// </summary>
        Guid ClassGuid = new Guid("99a46fb3-6e59-4e87-90da-f7d0c1803dfb");
        /// <summary>
        /// Written by OpenDevice(), and set to -1 when opening fails. Every public wrapper hands it
        /// to its helper, which skips the driver and returns 0x06 while it equals -1. Both
        /// WatchDeviceConnection overloads close it when no device is present.
        /// </summary>
        public IntPtr gHandle; // to USB Driver

        /// <summary>
        /// Receives the device path from SetupDiGetDeviceInterfaceDetail in OpenDevice. Its cbSize
        /// is set before each detail query, and DevicePath is then passed to CreateFileW.
        /// </summary>
        USBInterfaceDef.SP_DEVICE_INTERFACE_DETAIL_DATA ifDetail = new USBInterfaceDef.SP_DEVICE_INTERFACE_DETAIL_DATA();
        /// <summary>
        /// Used only in GetLastError, as the initial contents written into the output buffer. When
        /// the driver writes nothing, the caller receives these field values.
        /// </summary>
        USBInterfaceDef.st_LastErrorInfo st_LastErrorInfo = new USBInterfaceDef.st_LastErrorInfo();


        /// <summary>
        /// Opens interface instance 0, the first present device of the class, with overlapped
        /// access. The result is stored in gHandle even when it is -1, so a failed open overwrites
        /// any earlier handle value seen by later requests.
        /// </summary>
        public bool OpenDevice()
        {
            ///デバイスのオープン

            IntPtr Handle = this.OpenDevice(0, true);
            this.gHandle = Handle;
            if (Handle != new IntPtr(-1))
            {
                return true;
            }

            return false;
        }

        ///---------------------------------------------
        /// <summary>
        /// デバイスハンドル削除
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        public bool CloseHandle(IntPtr Handle)
        {
            ///デバイスハンドル削除
            if (USBInterfaceDef.CloseHandle(Handle))
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Finds the instance-th present interface of ClassGuid, reads its device path and opens it
        /// with CreateFileW. It returns -1 when the device list cannot be built, when no interface
        /// exists at that index, or when the detail query fails. Otherwise it returns what
        /// CreateFileW gives, which is itself -1 on failure. Once the list exists, every exit path
        /// destroys it, and the caller owns the returned handle.
        /// </summary>
        public IntPtr OpenDevice(uint instance, bool bOverLapped)	//bOverLapped:非同期アクセスに-> true.
         {
            IntPtr handle = new IntPtr(-1);
            // DIGCF_PRESENT keeps only devices attached right now, and DIGCF_DEVICEINTERFACE makes
            // the GUID an interface class, so with nothing plugged in the enumeration below finds
            // no interface.
            IntPtr hDevInfo = USBInterfaceDef.SetupDiGetClassDevs(ref this.ClassGuid, IntPtr.Zero, IntPtr.Zero, USBInterfaceDef.DIGCF_DEVICEINTERFACE | USBInterfaceDef.DIGCF_PRESENT);

            // An invalid-handle result means no list was created, so there is nothing to destroy
            // on this path.
            if (hDevInfo == new IntPtr(-1))
            {
                //error.
                return new IntPtr(-1);
            }
            USBInterfaceDef.SP_DEVICE_INTERFACE_DATA ifData = new USBInterfaceDef.SP_DEVICE_INTERFACE_DATA();
            // SetupAPI checks cbSize against the structure size before filling it, so it must be
            // set before the enumeration call.
            ifData.cbSize = Marshal.SizeOf(typeof(USBInterfaceDef.SP_DEVICE_INTERFACE_DATA));
            ///接続デバイスの取得

            bool bResult = USBInterfaceDef.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref this.ClassGuid, instance, ref ifData);

            // False means there is no interface at this index, for example index 0 when no device
            // is attached, or index 1 when only one is.
            if (bResult == false)
            {
                ///デバイスリスト削除
                USBInterfaceDef.SetupDiDestroyDeviceInfoList(hDevInfo);

                return new IntPtr(-1);
            }
            // The first detail call passes no buffer only to learn the required size in reqSize.
            // Its return value is ignored because the call reports failure whenever the buffer is
            // missing.
            uint reqSize = 1;
            USBInterfaceDef.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref ifData, IntPtr.Zero, IntPtr.Zero, ref reqSize, IntPtr.Zero);
            // cbSize must describe the fixed part of the native detail structure, not the whole
            // buffer. Under 64-bit that is 8 because of alignment. Under 32-bit it is a 4-byte
            // size plus one character, which is 6 with 2-byte characters.
            if (IntPtr.Size == 8) ///開発マシンに合わせて
                ifDetail.cbSize = 8;	//64Bitの時は 8
            else
                ifDetail.cbSize = 4 + Marshal.SystemDefaultCharSize;	//32Bitの時は 4 + 文字サイズ
                                                                        ///デバイスインターフェイスの詳細取得

            if (USBInterfaceDef.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref ifData, ref ifDetail, reqSize, IntPtr.Zero, IntPtr.Zero) == false)
            {
                // The detail query failed, so the list is released before returning -1, the same
                // as the enumeration failure above.
                USBInterfaceDef.SetupDiDestroyDeviceInfoList(hDevInfo);

                return new IntPtr(-1);
            }
            ///デバイスアクセスでオブジェクトを取得
            if (bOverLapped == true)
            {
                // Same path, access, share and creation arguments as the other branch. Only the
                // flags argument differs: it requests overlapped I/O, for which ExDeviceIoControl
                // supplies an OVERLAPPED on every request.
                handle = USBInterfaceDef.CreateFileW(ifDetail.DevicePath, 0xc0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
            }
            else
            {
                handle = USBInterfaceDef.CreateFileW(ifDetail.DevicePath, 0xc0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            }

            ///デバイスリスト削除
            USBInterfaceDef.SetupDiDestroyDeviceInfoList(hDevInfo);


            // The list is destroyed before returning because the path has already been used by
            // CreateFileW. The returned handle must later go to CloseHandle.
            return handle;
        }
        /// <summary>
        /// デバイスERR監視
        /// </summary>
        /// <param name="sleep"></param>
        public void WatchDeviceConnection(int sleep)
        {
            // A sleep value of zero or less returns at once. A positive value makes the loop call
            // GetDeviceCount pass after pass, with no pause between passes, until the count drops
            // below one. It then closes gHandle and returns. The value of sleep is only tested for
            // its sign.
            while (true)
            {
                if (sleep > 0)
                {
                    if (this.GetDeviceCount() < 1)
                    {
                        USBInterfaceDef.CloseHandle(this.gHandle);
                        return;

                    }
                }
                else
                {
                    return;
                }
            }

        }
        /// <summary>
        /// デバイスERR監視
        /// </summary>
        public bool WatchDeviceConnection()
        {
            // Single-shot form of the watch. With no present interface of the class it closes
            // gHandle and returns false. Otherwise it returns true and leaves the handle
            // untouched.
            if (this.GetDeviceCount() < 1)
            {
                USBInterfaceDef.CloseHandle(this.gHandle);
                return false;

            }
            else
            {
                return true;
            }

        }


        /// <summary>
        /// Counts present interfaces of ClassGuid by requesting index 0, 1, 2 and so on until
        /// enumeration fails. With two devices attached, indices 0 and 1 succeed, index 2 fails and
        /// 2 is returned. A failed SetupDiGetClassDevs counts as 0 devices.
        /// </summary>
        public long GetDeviceCount()
        {
            uint Flag = USBInterfaceDef.DIGCF_DEVICEINTERFACE | USBInterfaceDef.DIGCF_PRESENT;
            IntPtr hDevInfo = USBInterfaceDef.SetupDiGetClassDevs(ref this.ClassGuid, IntPtr.Zero, IntPtr.Zero, Flag);
            if (hDevInfo == new IntPtr(-1))
            {
                return 0;
            }
            USBInterfaceDef.SP_DEVICE_INTERFACE_DATA ifData = new USBInterfaceDef.SP_DEVICE_INTERFACE_DATA();
            // The same ifData is reused for each index. Only cbSize must be set beforehand, and
            // the loop never reads the data it receives.
            ifData.cbSize = Marshal.SizeOf(typeof(USBInterfaceDef.SP_DEVICE_INTERFACE_DATA));
            uint k = 0;

            bool bResult;
            while (bResult = USBInterfaceDef.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref this.ClassGuid, k, ref ifData))
            {
                k += 1;
            }

            long DeviceCount = k;
            // The list is destroyed after every count, so repeated polling from
            // WatchDeviceConnection builds a fresh list each pass instead of keeping one.
            USBInterfaceDef.SetupDiDestroyDeviceInfoList(hDevInfo);

            return DeviceCount;
        }
        /// <summary>
        /// Sends dwTimeout as the 4-byte input of the timeout request. The pointer targets the
        /// parameter's own stack slot, which stays valid because _SetTimeOutInfo returns only after
        /// ExDeviceIoControl has finished.
        /// </summary>
        public unsafe bool SetTimeOutInfo(uint dwTimeout) //ローカルメモリを指していないもの
        {
            uint* pIntData = &dwTimeout;               //指定は byte アドレスと同じようにやって良い！
            IntPtr lpInBuffer = (IntPtr)pIntData;             // unsafe で実行し、&(アドレス演算子) を用いて unsafe {char[] cArray}  &cArrayが使える！！

            int asize = Marshal.SizeOf(typeof(System.UInt32));
            long result = this._SetTimeOutInfo(gHandle, lpInBuffer, (uint)asize);

            // 0 is the helper's success code. Any other value, whether a Win32 error or 0x06,
            // becomes false, and the numeric code is not passed on to the caller.
            if (result == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Pattern shared by every underscore helper that follows. It allocates a 4-byte slot for
        /// the returned byte count and builds the IOCTL code. If the handle is -1 it returns 0x06
        /// without calling the driver; otherwise it sends the request and maps a false result to
        /// USBInterfaceDef.GetLastError(). Last, it frees the slot. This helper sends input only
        /// and receives no output.
        /// </summary>
        public long _SetTimeOutInfo(IntPtr hDevice, IntPtr lpInBuffer, uint dwInBuffSize)
        ///アプリケーション通信タイムアウト時間設定用
        {
            long myResult;
            // Only its size is used: it sizes the unmanaged 4-byte slot where DeviceIoControl
            // stores how many bytes it wrote.
            int BytesReturned = 0;

            //----------------------
            //     デフォルト用
            //----------------------         
            // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
            // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
            IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

            // CTL_CODE(0x22, 0, 0, 0) = 0x22 << 16 = 0x00220000. The other helpers differ only in
            // the function number, and each step adds 4, so function 1 gives 0x00220004.
            uint dwIoControlCode = this.CTL_CODE(0x22, 0, 0, 0);           //IOCTL_Set_TimeOut_Info
            // -1 is the value OpenDevice leaves in gHandle after a failed open. In that case the
            // helper reports 0x06 and the driver is never called.
            if (hDevice != new IntPtr(-1))
            {
                bool result = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                    lpInBuffer, dwInBuffSize,
                                                    IntPtr.Zero, 0,
                                                    lpBytesReturned);//st_TimeOutInfo
                if (result == false)
                {
                    myResult = USBInterfaceDef.GetLastError();
                }
                else
                {
                    myResult = 0;
                }
            }
            else
            {
                myResult = 0x06;
            }
            // Freed on both paths, including the invalid-handle one, because it was allocated
            // before the handle check.
            Marshal.FreeCoTaskMem(lpBytesReturned);
            //確保した領域を開放
            return myResult;
        }
        //----------------------
        //     LAST ERROR
        //----------------------
        /// <summary>
        /// 最後のエラー情報の取得
        /// </summary>
        /// <returns></returns>
        public bool GetLastError(ref USBInterfaceDef.st_LastErrorInfo stErrorCode)
        {
            long Result = 0;
            // Unmanaged output buffer sized to st_LastErrorInfo. It is filled from the
            // st_LastErrorInfo field first, so PtrToStructure reads defined bytes even when the
            // driver writes none.
            IntPtr lpOutBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.st_LastErrorInfo)));
            Marshal.StructureToPtr(this.st_LastErrorInfo, lpOutBuffer, false);
            uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_LastErrorInfo)));

            // Get CameraStatus
            Result = this._GetLastError(gHandle, lpOutBuffer, nOutBufferSize);
            // Read back whatever Result is. On failure, stErrorCode receives the field's values
            // rather than driver data, and only the three status words are copied to the caller.
            USBInterfaceDef.st_LastErrorInfo st_LastErrorResult =
                (USBInterfaceDef.st_LastErrorInfo)(Marshal.PtrToStructure(lpOutBuffer,
                                                                            typeof(USBInterfaceDef.st_LastErrorInfo)));
            // Freed before the copy into stErrorCode. The managed st_LastErrorResult no longer
            // depends on the unmanaged buffer.
            Marshal.FreeHGlobal(lpOutBuffer);

            stErrorCode.dwCamaraStatus = st_LastErrorResult.dwCamaraStatus;
            stErrorCode.dwUsbStatus = st_LastErrorResult.dwUsbStatus;
            stErrorCode.dwDriverStatus = st_LastErrorResult.dwDriverStatus;
            if (Result == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Output-only request with function number 25, code 0x00220064. The driver fills at most
        /// nOutInBuffSize bytes of lpOutBuffer, and nothing is sent as input.
        /// </summary>
        public long _GetLastError(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
        {
            long Result;
            int BytesReturned = 0;

            //----------------------
            //     デフォルト用
            //----------------------         
            // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
            // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
            IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

            uint dwIoControlCode = this.CTL_CODE(0x22, 25, 0, 0);           //IOCTL_GET_LAST_ERROR

            if (hDevice != new IntPtr(-1))
            {
                bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                    IntPtr.Zero, 0,
                                                    lpOutBuffer, nOutInBuffSize,
                                                    lpBytesReturned);//st_LastErrorInfo

                if (bResult == false)
                {
                    Result = USBInterfaceDef.GetLastError();
                }
                else
                {
                    Result = 0;
                }
            }
            else
            {
                Result = 0x06;
            }

            Marshal.FreeCoTaskMem(lpBytesReturned);             //確保した領域を開放
            return Result;
        }
        //----------------------
        //     CTRL CUR EVENT
        //----------------------
        public bool GetCtrlCurEvent(IntPtr pEvent)
        {
            long Result = 0;
            // pEvent must point at caller-owned memory of at least this many bytes, because the
            // driver may write a whole st_CtrlCurEventInfo there.
            uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_CtrlCurEventInfo)));

            Result = this._GetCtrlCurEvent(gHandle, pEvent, nOutBufferSize);

            if (Result == 0)
            {
                return true;
            }
            return false;
        }
    /// <summary>
    /// Output-only request with function number 1 (0x00220004). The event data goes straight into
    /// the caller's buffer without any managed copy.
    /// </summary>
    public long _GetCtrlCurEvent(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 1, 0, 0);           //IOCTL_GET_CTRL_CUR_EVENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_CtrlCurEventInfo

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     CTRL SIGNAL EVENT
    //----------------------
    public bool GetCtrlSignalEvent(IntPtr pEvent)
    {
        long Result = 0;
        // Output size comes from st_CtrlSignalEventInfo, so the memory behind pEvent must hold at
        // least that many bytes.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_CtrlSignalEventInfo)));


        Result = this._GetCtrlSignalEvent(gHandle, pEvent, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 2 (0x00220008). It otherwise follows the same steps
    /// as the helper above.
    /// </summary>
    public long _GetCtrlSignalEvent(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 2, 0, 0);           //IOCTL_GET_CTRL_SIGNAL_EVENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_CtrlSignalEventInfo

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     TRANS ERROR EVENT
    //----------------------
    public bool GetTransErrorEvent(IntPtr pEvent)
    {
        long Result = 0;
        // Sized with st_CtrlSignalEventInfo, the same structure GetCtrlSignalEvent uses, so pEvent
        // must hold that many bytes.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_CtrlSignalEventInfo)));


        Result = this._GetTransErrorEvent(gHandle, pEvent, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 3 (0x0022000C).
    /// </summary>
    public long _GetTransErrorEvent(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 3, 0, 0);           //IOCTL_GET_TRAN_ERROR_EVENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_CtrlSignalEventInfo

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     IMAGE RECV EVENT
    //----------------------
    public bool GetImageRecvEvent(IntPtr pEvent)
    {
        long Result = 0;
        // pEvent must hold a full st_ImageRecvEvent, the size given to the driver as the output
        // limit.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageRecvEvent)));

        Result = this._GetImageRecvEvent(gHandle, pEvent, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 4 (0x00220010).
    /// </summary>
    public long _GetImageRecvEvent(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 4, 0, 0);           //IOCTL_GET_IMAGE_RECV_EVENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_ImageRecvEvent

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     SIZE ERR EVENT
    //----------------------
    public bool GetSizeErrorEvent(IntPtr pEvent)
    {
        long Result = 0;
        // Output size is st_TransSizeErrorEvent, so the caller's pEvent memory must be at least
        // that large.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_TransSizeErrorEvent)));

        Result = this._GetSizeErrorEvent(gHandle, pEvent, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 5 (0x00220014).
    /// </summary>
    public long _GetSizeErrorEvent(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 5, 0, 0);           //IOCTL_GET_TRANSSIZE_ERR_EVENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_TransSizeErrorEvent

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     BUS RESET COMPLETE EVENT
    //----------------------
    public bool GetBusResetEvent(IntPtr pEvent)
    {
        long Result = 0;
        // Output size is ResetCompleteEventInfo, so pEvent must hold at least that many bytes.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.ResetCompleteEventInfo)));

        Result = this._GetBusResetEvent(gHandle, pEvent, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 33: 33 × 4 = 132 = 0x84, giving code 0x00220084.
    /// </summary>
    public long _GetBusResetEvent(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 33, 0, 0);           //IOCTL_GET_BUS_RESET_EVENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//ResetCompleteEventInfo

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     VERSION
    //----------------------
    public bool GetVersion(IntPtr pVer)
    {
        long Result = 0;
        // pVer must point at room for one st_Version, the output limit passed to the driver.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_Version)));

        Result = this._GetVersion(gHandle, pVer, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 26 (0x00220068).
    /// </summary>
    public long _GetVersion(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 26, 0, 0);           //IOCTL_GET_VERSION

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_Version

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        //確保した領域を開放
        Marshal.FreeCoTaskMem(lpBytesReturned);
        return Result;
    }
    //----------------------
    //     CTRL SUPPORT
    //----------------------
    public bool GetCtrlSupport(IntPtr pCtrlSupport)
    {
        long Result = 0;
        // pCtrlSupport must hold one st_GetCtrlSupport, the size given to the driver as the output
        // limit.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_GetCtrlSupport)));

        Result = this._GetCtrlSupport(gHandle, pCtrlSupport, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 6 (0x00220018).
    /// </summary>
    public long _GetCtrlSupport(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 6, 0, 0);           //IOCTL_GET_CTRL_SUPPORT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_GetCtrlSupport

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        //確保した領域を開放
        Marshal.FreeCoTaskMem(lpBytesReturned);
        return Result;
    }
    //----------------------
    //     CTRL ATTRIBUTE
    //----------------------
    public bool GetCtrlAttribute(IntPtr eCtrlSelector, IntPtr pCtrlAttribute, uint dwLen)
    {
        // The reply is a 4-byte head followed by four blocks of dwLen bytes each (minimum,
        // maximum, default, resolution). For dwLen 2, RetSize is 2 × 4 + 4 = 12.
        uint RetSize = ((dwLen * 4) + 4);
        IntPtr lpTempBuff = Marshal.AllocHGlobal((int)RetSize);

        long Result = 0;

        // Only one byte is read from eCtrlSelector as the input, and the temporary buffer receives
        // the whole flat reply.
        Result = this._GetCtrlAttribute(gHandle, eCtrlSelector,
                                        (uint)Marshal.SizeOf(typeof(byte)),		//入力バッファのサイズ
                                        lpTempBuff,								//戻り領域
                                        RetSize);

        // On success the flat reply is split into the four blocks. Only byte 0 of the 4-byte head
        // is kept, and bytes 1 to 3 are skipped.
        if (Result == 0)
        {
            // DATAのみの取得
            USBInterfaceDef.st_CtrlAttributeInfo st_CtrlAttribute = new USBInterfaceDef.st_CtrlAttributeInfo();
            // The arrays are fixed at 64 bytes, so a dwLen above 64 makes the copy loop below
            // throw IndexOutOfRangeException.
            st_CtrlAttribute.bCtrlDataMin = new byte[64];
            st_CtrlAttribute.bCtrlDataMax = new byte[64];
            st_CtrlAttribute.bCtrlDataDef = new byte[64];
            st_CtrlAttribute.bCtrlDataRes = new byte[64];
            byte[] buffC = new byte[RetSize];
            Marshal.Copy(lpTempBuff, buffC, 0, (int)RetSize);
            st_CtrlAttribute.bCtrlDataInfo = buffC[0];
            // For dwLen 2, bytes 4–5 go to min, 6–7 to max, 8–9 to def and 10–11 to res. The
            // offsets follow 4 + k × dwLen + countA for block k from 0 to 3.
            for (int countA = 0; countA < dwLen; countA++)
            {
                st_CtrlAttribute.bCtrlDataMin[countA] = buffC[(4) + countA];
                st_CtrlAttribute.bCtrlDataMax[countA] = buffC[(dwLen + 4) + countA];
                st_CtrlAttribute.bCtrlDataDef[countA] = buffC[(((dwLen * 2)) + 4) + countA];
                st_CtrlAttribute.bCtrlDataRes[countA] = buffC[(((dwLen * 3)) + 4) + countA];
            }

            // Written with fDeleteOld false into caller memory, so pCtrlAttribute must already
            // point at room for a marshaled st_CtrlAttributeInfo.
            Marshal.StructureToPtr(st_CtrlAttribute, pCtrlAttribute, false);
            Marshal.FreeHGlobal(lpTempBuff);
            return true;
        }
        // The temporary reply buffer is freed on the failure path too, matching the free before
        // the success return.
        Marshal.FreeHGlobal(lpTempBuff);
        return false;
    }

    /// <summary>
    /// Sends an input and receives an output, with function number 7 (0x0022001C).
    /// </summary>
    public long _GetCtrlAttribute(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                                    IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 7, 0, 0);           //IOCTL_GET_CTRL_ATTRIBUTE

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_CtrlAttribute

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        //確保した領域を開放
        Marshal.FreeCoTaskMem(lpBytesReturned);
        return Result;
    }
    //----------------------
    //     CTRL CURRENT
    //----------------------
    /// <summary>
    /// currentの読み込み
    /// </summary>
    /// <param name="pCtrlSelector"></param>
    /// <param name="pCurrentValue"></param>
    /// <param name="dwSize"></param>
    /// <returns></returns>
    public bool GetCtrlCurrent(IntPtr pCtrlSelector, IntPtr pCurrentValue, uint dwSize)
    {
        long Result = 0;

        // Sends one selector byte from pCtrlSelector and receives dwSize bytes at pCurrentValue.
        // The caller chooses dwSize and must own that much memory.
        Result = this._GetCtrlCurrent(gHandle, pCtrlSelector,
                                        (uint)Marshal.SizeOf(typeof(byte)),
                                        pCurrentValue, dwSize);

        if (Result == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Input plus output request with function number 8 (0x00220020).
    /// </summary>
    public long _GetCtrlCurrent(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                                IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 8, 0, 0);           //IOCTL_GET_CTRL_CURRENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_CtrlCurrent

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);			//確保した領域を開放
        return Result;
    }
    /// <summary>
    /// CURRENTの書き込み
    /// </summary>
    /// <param name="st_CtrlCurrentPrm"></param>
    /// <returns></returns>
    public bool SetCtrlCurrent(USBInterfaceDef.st_CtrlCurrentParam st_CtrlCurrentPrm, uint dwSize)
    {
        // The request packet is a 4-byte head followed by dwSize data bytes. With dwSize 2 it is 6
        // bytes: [h0, h1, h2, 0, d0, d1].
        int TempSize = (int)(dwSize) + 4;
        IntPtr pDataPtr = Marshal.AllocCoTaskMem(TempSize);		//input data用のバッファエリアを取得

        // The parameter struct is marshaled into a temporary buffer only so its first bytes can be
        // read as the head.
        IntPtr lpTempPtr = Marshal.AllocHGlobal(Marshal.SizeOf<USBInterfaceDef.st_CtrlCurrentParam>(st_CtrlCurrentPrm));	//CtrlSelect取得用

        Marshal.StructureToPtr(st_CtrlCurrentPrm, lpTempPtr, false);

        // Only 3 head bytes are copied, so byte 3 of buffA keeps the 0 it got when the array was
        // created.
        int nBufferSize = 3;		//3 Byte

        byte[] buffA = new byte[TempSize];
        Marshal.Copy(lpTempPtr, buffA, 0, nBufferSize);

        byte[] buffB = new byte[(int)(dwSize)];
        // Data is read from the unmanaged memory that pCtrlData points at, so it must hold at
        // least dwSize bytes.
        Marshal.Copy(st_CtrlCurrentPrm.pCtrlData, buffB, 0, (int)(dwSize));

        for (int countA = 0; countA < buffB.Length; countA++)
        {
            buffA[4 + countA] = buffB[countA];
        }
        Marshal.Copy(buffA, 0, pDataPtr, TempSize);

        long lReturn = this._SetCtrlCurrent(gHandle, pDataPtr, (uint)TempSize);

        // Both temporary buffers are released after the driver call, whatever the result.
        Marshal.FreeCoTaskMem(pDataPtr);
        Marshal.FreeHGlobal(lpTempPtr);

        if (lReturn == 0)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Input-only request with function number 9 (0x00220024). The whole packet built by
    /// SetCtrlCurrent is the input.
    /// </summary>
    public long _SetCtrlCurrent(IntPtr hDevice, IntPtr lpInBuffer, uint dwInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 9, 0, 0);           //IOCTL_SET_CTRL_CURRENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, dwInBuffSize,
                                                IntPtr.Zero, 0,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        //確保した領域を開放
        Marshal.FreeCoTaskMem(lpBytesReturned);
        return Result;
    }
    //----------------------
    //     IMAGE SUPPORT
    //----------------------
    public bool GetImageSupport(IntPtr pImageSupport)
    {
        long Result = 0;

        // pImageSupport must hold one st_ImageSupportInfo, the output limit passed to the driver.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageSupportInfo)));
        Result = this._GetImageSupport(gHandle, pImageSupport, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 10 (0x00220028).
    /// </summary>
    public long _GetImageSupport(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 10, 0, 0);           //IOCTL_GET_IMAGE_SUPPORT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_ImageSupportInfo			//USBドライバ呼び出し

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     IMAGE ATTRIBUTE
    //----------------------
    public bool GetImageAttribute(IntPtr pImageAttributeParam, IntPtr pImageAttributeInfo)
    {
        long Result = 0;

        // The input size is st_ImageAttributeParam and the output size is st_ImageAttributeInfo.
        // Both pointers must reference caller memory at least that large.
        Result = this._GetImageAttribute(gHandle, pImageAttributeParam,
                                        (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageAttributeParam))),
                                        pImageAttributeInfo,
                                        (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageAttributeInfo))));

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 11 (0x0022002C).
    /// </summary>
    public long _GetImageAttribute(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                                    IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 11, 0, 0);           //IOCTL_GET_IMAGE_ATTRIBUTE

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_ImageAttributeInfo

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        //確保した領域を開放
        Marshal.FreeCoTaskMem(lpBytesReturned);
        return Result;
    }
    //----------------------
    //     IMAGE CURRENT
    //----------------------
    public bool GetImageCurrent(IntPtr pImageCurrent)
    {
        long Result = 0;

        // pImageCurrent must hold one st_ImageCurrentInfo.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageCurrentInfo)));

        Result = this._GetImageCurrent(gHandle, pImageCurrent, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 12 (0x00220030).
    /// </summary>
    public long _GetImageCurrent(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 12, 0, 0);           //IOCTL_GET_IMAGE_CURRENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_ImageCurrentInfo

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     IMAGE TRANS
    //----------------------
    public bool GetImageTransfer(IntPtr pImageTransferParam, IntPtr pImageTransferInfo)
    {
        long Result = 0;

        // Input is sized as st_ImageTransferParam and output as st_ImageTransferInfo, both taken
        // from caller-owned memory.
        uint nInBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageTransferParam)));
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageTransferInfo)));

        Result = this._GetImageTransfer(gHandle, pImageTransferParam, nInBufferSize, pImageTransferInfo, nOutBufferSize);         //USBドライバ呼び出し

        if (Result == 0)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Input plus output request with function number 13 (0x00220034).
    /// </summary>
    public long _GetImageTransfer(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                                    IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 13, 0, 0);           //IOCTL_GET_IMAGE_TRANSFER

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);//st_ImageTransferInfo

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     SET IMAGE CURRENT
    //----------------------
    public bool SetImageCurrent(IntPtr pSetImageCurrentParam, IntPtr pImageTransferInfo)
    {
        long Result = 0;

        // Although it writes a setting, the request also takes an output sized to
        // st_ImageTransferInfo, so pImageTransferInfo must hold that much.
        uint paramSize = (uint)Marshal.SizeOf(typeof(USBInterfaceDef.st_SetImageCurrentParam));
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_ImageTransferInfo)));


        Result = this._SetImageCurrent(gHandle, pSetImageCurrentParam, paramSize, pImageTransferInfo, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 14 (0x00220038).
    /// </summary>
    public long _SetImageCurrent(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                                    IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 14, 0, 0);           //IOCTL_SET_IMAGE_CURRENT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;

            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     TRANS
    //----------------------
    public bool GetTrans(IntPtr pTransGetCurrentParam, IntPtr pTransGetCurrentInfo)
    {
        long Result = 0;

        // Input is sized as st_TransGetCurrentParam and output as st_TransGetCurrentInfo, both
        // supplied by the caller.
        Result = this._GetTrans(gHandle, pTransGetCurrentParam,
                                (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_TransGetCurrentParam))),
                                pTransGetCurrentInfo,
                                (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_TransGetCurrentInfo))));

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 15 (0x0022003C).
    /// </summary>
    public long _GetTrans(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                            IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 15, 0, 0);           //IOCTL_GET_TRANS


        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }

    public bool SetTrans(int TRANSSTS_FLG)
    {
        // A single stack byte serves as the 1-byte output buffer. Its address stays valid because
        // _SetTrans returns only after the request has completed, and the value written is never
        // read back.
        byte bTmp = 0x00;
        IntPtr pTmp;
        long Result = 0;
        unsafe
        {
            byte* pNum = &bTmp;
            pTmp = (IntPtr)pNum;
        }

        USBInterfaceDef.st_TransSetCurrentParam st_TransSetCurrentParam;
        // Selector 0x01 and request frame 0x05 are fixed. Only bTransData varies, taken from the
        // low 8 bits of TRANSSTS_FLG, so 256 becomes 0 and 258 becomes 2.
        st_TransSetCurrentParam.bTransSelector = 0x01;
        st_TransSetCurrentParam.bTransData = (byte)TRANSSTS_FLG;
        st_TransSetCurrentParam.bRequestFrame = 0x05;

        IntPtr pOutPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.st_TransSetCurrentParam)));
        Marshal.StructureToPtr(st_TransSetCurrentParam, pOutPtr, false);

        uint paramSize = (uint)Marshal.SizeOf(typeof(USBInterfaceDef.st_TransSetCurrentParam));
        Result = this._SetTrans(gHandle, pOutPtr, paramSize, pTmp, (uint)(Marshal.SizeOf(typeof(byte))));
        // The marshaled parameter is freed right after the call, before the result is checked.
        Marshal.FreeHGlobal(pOutPtr);
        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 16 (0x00220040).
    /// </summary>
    public long _SetTrans(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                            IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 16, 0, 0);           //IOCTL_SET_TRANS

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     SYSTEM SUPPORT
    //----------------------
    public bool GetSystemSupport(IntPtr pSysSupport)
    {
        long Result = 0;

        // pSysSupport must hold one st_SystemSupportInfo.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_SystemSupportInfo)));

        Result = this._GetSystemSupport(gHandle, pSysSupport, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 17 (0x00220044).
    /// </summary>
    public long _GetSystemSupport(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 17, 0, 0);           //IOCTL_GET_SYSTEM_SUPPORT

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     GET SYSTEM DATA SIZE
    //----------------------
    public unsafe bool GetSystemDataSize(int eSelector, IntPtr pDataSize)
    {
        long Result = 0;

        // The input size is 1 byte even though eSelector is an int, so only the first byte at its
        // address is sent. On little-endian x86/x64 that is the low byte: 3 sends 0x03 and 260
        // sends 0x04.
        uint nInBufferSize = (uint)Marshal.SizeOf(typeof(System.Byte));
        // The driver answers with a 4-byte value written to pDataSize, which must point at room
        // for a UInt32.
        uint nOutBufferSize = (uint)Marshal.SizeOf(typeof(System.UInt32));

        int* pNum = &eSelector;
        IntPtr pTmp = (IntPtr)pNum;

        Result = this._GetSystemDataSize(gHandle, pTmp, nInBufferSize, pDataSize, nOutBufferSize);
        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 18 (0x00220048).
    /// </summary>
    public long _GetSystemDataSize(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                                    IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 18, 0, 0);           //IOCTL_GET_SYSTEMDATA_SIZE


        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     GET SYSTEM DATA
    //----------------------
    public unsafe bool GetSystemData(IntPtr pGetSysDataPrm, uint dwSystemDataSize)
    {
        long Result = 0;

        // Input is the caller's st_GetSystemDataParam block. The output slot is 4 bytes at the
        // address of the dwSystemDataSize parameter.
        uint nInBufferSize = (uint)Marshal.SizeOf(typeof(USBInterfaceDef.st_GetSystemDataParam));
        uint nOutBufferSize = (uint)Marshal.SizeOf(typeof(System.UInt32));

        uint* pNum = &dwSystemDataSize;
        IntPtr pTmp = (IntPtr)pNum;

        Result = this._GetSystemData(gHandle, pGetSysDataPrm, nInBufferSize, pTmp, nOutBufferSize);
        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 19 (0x0022004C).
    /// </summary>
    public long _GetSystemData(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                                IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 19, 0, 0);           //IOCTL_GET_SYSTEM_DATA



        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     SET SYSTEM DATA
    //----------------------
    public bool SetSystemData(IntPtr pSetSysDataPrm)
    {
        long Result = 0;

        // The whole st_SetSystemDataParam block at pSetSysDataPrm is sent as the input, and no
        // output is expected.
        uint nInBufferSize = (uint)Marshal.SizeOf(typeof(USBInterfaceDef.st_SetSystemDataParam));

        Result = this._SetSystemData(gHandle, pSetSysDataPrm, nInBufferSize);
        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input-only request with function number 20 (0x00220050).
    /// </summary>
    public long _SetSystemData(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 20, 0, 0);           //IOCTL_SET_SYSTEMDATA


        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                IntPtr.Zero, 0,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     GET FRAME
    //----------------------
    public bool GetFrame(IntPtr pGetFramePrm, IntPtr pGetInfoPrm)
    {
        long Result = 0;

        // Input is sized as st_GetFrameParam and output as st_GetFrameInfo, both taken from caller
        // memory.
        uint pGetFramePrmSize = (uint)Marshal.SizeOf(typeof(USBInterfaceDef.st_GetFrameParam));
        uint pGetInfoPrmSize = (uint)Marshal.SizeOf(typeof(USBInterfaceDef.st_GetFrameInfo));

        Result = this._GetFrame(gHandle, pGetFramePrm, pGetFramePrmSize, pGetInfoPrm, pGetInfoPrmSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 21 (0x00220054).
    /// </summary>
    public long _GetFrame(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize,
                            IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 21, 0, 0);           //IOCTL_GET_FRAME

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     BUFFER TABLE
    //----------------------
    public bool GetBufferTable(IntPtr pGetBufPrm, ref uint dwSize, IntPtr pdwSize)
    {
        // No input buffer is sent. The output buffer and its size come from the caller, and
        // pdwSize receives the byte count the driver reports.
        long Result = 0;
        // Get BufferCount
        Result = this._GetBufferTable(gHandle, IntPtr.Zero, 0, pGetBufPrm, ref dwSize, pdwSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike the other helpers it allocates nothing: the caller's dwBytesPtr goes straight to
    /// DeviceIoControl. nOutInBuffSize is passed by ref but never changed here. Function 22, code
    /// 0x00220058.
    /// </summary>
    public long _GetBufferTable(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, ref uint nOutInBuffSize, IntPtr dwBytesPtr)
    {
        long Result;

        uint dwIoControlCode = this.CTL_CODE(0x22, 22, 0, 0);           //IOCTL_GET_BUFFER_TABLE

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                lpOutBuffer, nOutInBuffSize,
                                                dwBytesPtr);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }
        return Result;
    }
    //----------------------
    //     GET REQUEST
    //----------------------
    public bool GetRequest(IntPtr pGetRequestParam, IntPtr pGetData, Int16 wLength)
    {
        long Result = 0;

        // Input size is st_getRequestParam. wLength is the output size, passed by ref to the
        // helper, which does not change it.
        int st_GetRequestParamSize = Marshal.SizeOf(typeof(USBInterfaceDef.st_getRequestParam));

        Result = this._GetRequest(gHandle, pGetRequestParam, st_GetRequestParamSize, pGetData, ref wLength);
        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input plus output request with function number 23 (0x0022005C).
    /// </summary>
    public long _GetRequest(IntPtr hDevice, IntPtr lpInBuffer, Int32 nInBufferSize,
                            IntPtr lpOutBuffer, ref Int16 nOutBufferSize)
    {
        long Result;
        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem((Marshal.SizeOf(typeof(System.Int32))));

        uint dwIoControlCode = this.CTL_CODE(0x22, 23, 0, 0);           //IOCTL_GET_REQUEST

        if (hDevice != new IntPtr(-1))
        {
            // The Int16 length is widened through ushort, so -1 becomes 65535 rather than the
            // sign-extended 4294967295 as the output size.
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, (uint)nInBufferSize,
                                                lpOutBuffer, (uint)(ushort)nOutBufferSize,
                                                lpBytesReturned);//DWORD BYTE

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //     SET REQUEST
    //----------------------
    public bool SetRequest(USBInterfaceDef.st_setRequestParam st_setRequestParam)
    {
        // The packet drops the pointer field and appends wLength data bytes. For example, a struct
        // of 8 head bytes plus an 8-byte pointer with wLength 4 gives 4 + 16 - 8 = 12 bytes.
        int TempSize = (int)(st_setRequestParam.wLength) + Marshal.SizeOf(typeof(USBInterfaceDef.st_setRequestParam)) - Marshal.SizeOf(typeof(IntPtr));
        IntPtr pDataPtr = Marshal.AllocCoTaskMem(TempSize);		//input data用のバッファエリアを取得
        int nBufferSize = Marshal.SizeOf(typeof(USBInterfaceDef.st_setRequestParam));
        IntPtr lpTempPtr = Marshal.AllocHGlobal(nBufferSize);	//ヘッダ取得用
        Marshal.StructureToPtr(st_setRequestParam, lpTempPtr, false);

        byte[] buffA = new byte[TempSize];
        byte[] buffB = new byte[(int)(st_setRequestParam.wLength)];
        // Reads wLength bytes from the unmanaged memory pSetData points at, which must hold at
        // least that many.
        Marshal.Copy(st_setRequestParam.pSetData, buffB, 0, (int)(st_setRequestParam.wLength));
        // The first 8 marshaled bytes form the packet head, and the data from pSetData follows at
        // offset 8.
        Marshal.Copy(lpTempPtr, buffA, 0, 8);
        for (int countA = 0; countA < st_setRequestParam.wLength; countA++)
        {
            buffA[8 + countA] = buffB[countA];
        }
        Marshal.Copy(buffA, 0, pDataPtr, TempSize);

        long lReturn = this._SetRequest(gHandle, pDataPtr, (uint)TempSize);			//USBドライバ呼び出し

        Marshal.FreeCoTaskMem(pDataPtr);            //確保した領域を開放
        Marshal.FreeHGlobal(lpTempPtr);
        if (lReturn == 0)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the address of a local int as the byte-count slot instead of allocating one. This works
    /// because ExDeviceIoControl waits for completion before returning. Function 24 (0x00220060),
    /// input only, with nothing to free afterwards.
    /// </summary>
    public unsafe long _SetRequest(IntPtr hDevice, IntPtr lpInBuffer, uint dwInBuffSize)
    {
        long Result;
        int BytesReturned = 0;
        IntPtr lpBytesReturnedPtr = (IntPtr)(&BytesReturned);

        uint dwIoControlCode = this.CTL_CODE(0x22, 24, 0, 0);           //IOCTL_SET_REQUEST

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, dwInBuffSize,
                                                IntPtr.Zero, 0,
                                                lpBytesReturnedPtr);			//USBドライバ呼び出し

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }
        return Result;
    }
    //----------------------
    //    EX DEVICE IO CONTROL
    //----------------------
    public bool ExDeviceIoControl(IntPtr hDevice,
                                uint dwIoControlCode,
                                IntPtr lpInBuffer,
                                uint nInBufferSize,
                                IntPtr lpOutBuffer,
                                uint nOutBufferSize,
                                IntPtr lpBytesReturned)
    {
        // Every request gets its own OVERLAPPED with a manual-reset, initially unsignaled event,
        // created here and closed before returning.
        USBInterfaceDef.OVERLAPPED overlapped;
        overlapped = default(USBInterfaceDef.OVERLAPPED);

        overlapped.hEvent = USBInterfaceDef.CreateEvent(IntPtr.Zero, true, false, null);

        // The OVERLAPPED is copied into unmanaged memory so one fixed address serves
        // DeviceIoControl and the later GetOverlappedResult.
        IntPtr pOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.OVERLAPPED)));
        Marshal.StructureToPtr(overlapped, pOverlapped, false);
        bool bResult = USBInterfaceDef.DeviceIoControl(hDevice,				//このDeviceIoControlがUSBデバイスドライバを呼んでいる
                                                    dwIoControlCode,
                                                    lpInBuffer,
                                                    nInBufferSize,
                                                    lpOutBuffer,
                                                    nOutBufferSize,
                                                    lpBytesReturned,
                                                    pOverlapped);

        // Read straight after DeviceIoControl, before any other call, so a pending status is still
        // visible.
        uint lastError = (uint)Marshal.GetLastWin32Error();

        // ERROR_IO_PENDING means the request was queued. GetOverlappedResult with bWait true
        // blocks until the driver finishes and fills lpBytesReturned. Any other failure returns
        // false directly.
        if ((bResult == false) && (lastError == USBInterfaceDef.ERROR_IO_PENDING))
        {
            bResult = USBInterfaceDef.GetOverlappedResult(hDevice,
                                                        pOverlapped,
                                                        lpBytesReturned,
                                                        true);
        }
        // The event and the OVERLAPPED memory are released only after any wait, so they outlive
        // the request on both paths.
        USBInterfaceDef.CloseHandle(overlapped.hEvent);			//EVENT → event を削除
        Marshal.FreeHGlobal(pOverlapped);
        return bResult;
    }
    //----------------------
    //     CTL CODE
    //----------------------
    public uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
    {
        // Packs the Windows IOCTL layout: device type from bit 16 up, access in bits 14–15,
        // function in bits 2–13 and method in bits 0–1. No masking is done, so a Function above
        // 4095 would reach the access bits. Here function numbers reach 255, for 0x00220000 + 255
        // × 4 = 0x002203FC.
        return ((DeviceType << 16) | (Access << 14) | (Function << 2) | (Method));
    }
    //----------------------
    //      GET USB MODE
    //----------------------
    public bool GetUsbMode(IntPtr pUsbMode)
    {
        long Result = 0;

        // pUsbMode must hold one st_GetUsbModeParam.
        uint nOutBufferSize = (uint)(Marshal.SizeOf(typeof(USBInterfaceDef.st_GetUsbModeParam)));

        Result = this._GetUsbMode(gHandle, pUsbMode, nOutBufferSize);

        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Output-only request with function number 255 (0x002203FC), the highest code in this class.
    /// </summary>
    public long _GetUsbMode(IntPtr hDevice, IntPtr lpOutBuffer, uint nOutInBuffSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 255, 0, 0);          //IOCTL_GET_USB_MODE

        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                IntPtr.Zero, 0,
                                                lpOutBuffer, nOutInBuffSize,
                                                lpBytesReturned);

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
    //----------------------
    //      SET USB MODE
    //----------------------
    public bool SetUsbMode(byte bMode)
    {
        long Result = 0;

        USBInterfaceDef.st_SetUsbModeParam st_SetUsbModeParam;
        // The mode byte is marshaled into a temporary unmanaged buffer, sent as the whole input,
        // and freed right after the call.
        st_SetUsbModeParam.bUsbMode = bMode;

        IntPtr pOutPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.st_SetUsbModeParam)));
        Marshal.StructureToPtr(st_SetUsbModeParam, pOutPtr, false);

        uint paramSize = (uint)Marshal.SizeOf(typeof(USBInterfaceDef.st_SetUsbModeParam));
        Result = this._SetUsbMode(gHandle, pOutPtr, paramSize);
        Marshal.FreeHGlobal(pOutPtr);
        if (Result == 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Input-only request with function number 35: 35 × 4 = 140 = 0x8C, giving code 0x0022008C.
    /// </summary>
    public long _SetUsbMode(IntPtr hDevice, IntPtr lpInBuffer, uint nInBufferSize)
    {
        long Result;
        int BytesReturned = 0;

        //----------------------
        //     デフォルト用
        //----------------------         
        // __in_opt  LPOVERLAPPED lpOverlapped OPTIONAL
        // lpBytesReturned	: 出力バッファに返されるデータのサイズのバイト数
        IntPtr lpBytesReturned = Marshal.AllocCoTaskMem(Marshal.SizeOf(BytesReturned));

        uint dwIoControlCode = this.CTL_CODE(0x22, 35, 0, 0);           //IOCTL_SET_USB_MODE


        if (hDevice != new IntPtr(-1))
        {
            bool bResult = this.ExDeviceIoControl(hDevice, dwIoControlCode,
                                                lpInBuffer, nInBufferSize,
                                                IntPtr.Zero, 0,
                                                lpBytesReturned);
            // Shows the raw driver result in a modal message box, which blocks this thread until
            // it is closed, before the result is mapped to a code.
            MessageBox.Show(bResult.ToString());

            if (bResult == false)
            {
                Result = USBInterfaceDef.GetLastError();
            }
            else
            {
                Result = 0;
            }
        }
        else
        {
            Result = 0x06;
        }

        Marshal.FreeCoTaskMem(lpBytesReturned);//確保した領域を開放
        return Result;
    }
}
}
