/*
 * Wraps a USBInterface instance to open a camera device over USB, read its driver version, issue
 * vendor control reads, send bulk system data and wait for bus-reset events. Each call that talks
 * to the device works the same way. It marshals a request structure held in a static field of Glb
 * into unmanaged memory and hands the pointer to cUSB. It then copies any result back into Glb and
 * frees the memory. OpenDevice has to succeed first, because ReadVendor and CloseDevice check the
 * handle in cUSB and give up while it is -1.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;


namespace DsCamUpdater.Models
{
    /// <summary>
    /// Each instance owns its own USBInterface, so the open state checked here belongs to that
    /// object, while the request structures are shared through Glb.
    /// </summary>
    public class DeviceControl
    {
        //iUSBライブラリクラスのインスタンス作成
        USBInterface cUSB = new USBInterface();





        #region "メソッド定義"

        /// <summary>
        /// デバイスオープン状態
        /// </summary>
        /// <returns>デバイスハンドルが有効な場合は、【true】を返す</returns>
        public bool IsDeviceOpened()
        {
            // Any value of cUSB.gHandle other than -1 counts as open, and no call is made to the
            // device to confirm it.
            bool blnRet = false;
            //デバイスハンドルが無効値でない
            if (cUSB.gHandle != (IntPtr)(-1))
            {
                blnRet = true;

            }

            return blnRet;
        }

        /// <summary>
        /// デバイス情報取得
        /// </summary>
        /// <returns>処理の終了ステータスを返す。</returns>
        /// <remarks>
        /// 【0】：処理の正常終了
        /// 【-1】：処理の異常終了
        /// </remarks>
        public int GetDeviceInfo()
        {

            try
            {



                // Returns 0 without touching the device.
                return 0;


            }
            catch (Exception e)
            {
                //メッセージ表示
                DialogResult result = MessageBox.Show(e.Message, "[" + GetType().Name + "]デバイス情報取得処理エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // As in the other methods here, any exception is shown in a warning box titled
                // with the class name and mapped to the failure code.
                return -1;
            }
        }




        /// <summary>
        /// デバイスオープン処理
        /// </summary>
        /// <returns>処理の終了ステータスを返す。</returns>
        /// <remarks>
        /// 【0】：処理の正常終了
        /// 【-1】：処理の異常終了
        /// </remarks>
        public int OpenDevice()
        {
            try
            {
                bool blnRet = true;
                string strLogDisp = "";

                //デバイスをオープンします。
                blnRet = cUSB.OpenDevice();
                // Each failure path calls CloseDevice(false) before returning -1. CloseDevice only
                // calls CloseHandle when IsDeviceOpened reports a handle, so this is also reached
                // after a failed open.
                if (!blnRet)
                {
                    //デバイスのクローズ
                    CloseDevice(false);
                    return (-1);
                }
                //============================================================
                //ドライババージョン取得
                //============================================================
                IntPtr ptrVersion = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.st_Version)));
                // Glb.st_Version is copied into an unmanaged buffer of the structure's size,
                // filled by GetVersion and copied back, so after a successful open Glb.st_Version
                // holds the driver's answer for other code to read.
                Marshal.StructureToPtr(Glb.st_Version, ptrVersion, false);
                blnRet = cUSB.GetVersion(ptrVersion);
                if (!blnRet)
                {
                    // The version buffer is freed on this failure path too, before the device is
                    // closed.
                    Marshal.FreeHGlobal(ptrVersion);
                    //デバイスのクローズ
                    CloseDevice(false);
                    return (-1);
                }
                //取得データ格納
                Glb.st_Version = (USBInterfaceDef.st_Version)Marshal.PtrToStructure(ptrVersion, typeof(USBInterfaceDef.st_Version));
                //コンソール画面表示
                strLogDisp = "OpenDevice : Version get success. " +
                                               "[USBVersion=0x" + Glb.st_Version.wUSBVersion.ToString("X") + "], " +
                                               "[ProductId = 0x" + Glb.st_Version.wProductId.ToString("X") + "], " +
                                               "[DriverVersion=0x" + Glb.st_Version.dwDriverVersion.ToString("X") + "] ";


                //メモリ解放
                Marshal.FreeHGlobal(ptrVersion);



                // This sets the timeout that BulkOut later raises to 60000 and then restores to
                // 5000 after each transfer. A failure here also closes the device.
                blnRet = cUSB.SetTimeOutInfo(5000);
                if (!blnRet)
                {
                    //デバイスのクローズ
                    CloseDevice(false);
                    return (-1);
                }



                // 0 is returned only when the open, the version read and the timeout setup have
                // all succeeded in that order.
                return 0;


            }
            catch (Exception e)
            {
                //メッセージ表示
                DialogResult result = MessageBox.Show(e.Message, "[" + GetType().Name + "]デバイスオープン処理エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return -1;
            }
        }


        /// <summary>
        /// デバイスクローズ処理
        /// </summary>
        /// <returns>処理の終了ステータスを返す。</returns>
        /// <remarks>
        /// 【true】：処理の正常終了
        /// 【false】：処理の異常終了
        /// </remarks>
        public bool CloseDevice(bool LogEnable)
        {
            try
            {
                bool blnRet = true;


                //デバイスがオープンしているかをチェックします。
                if (!IsDeviceOpened())
                {
                    // Returns false when nothing is open, the same value as a failed CloseHandle,
                    // so the result alone does not tell the two cases apart.
                    return false;
                }

                //デバイスをクローズします。
                blnRet = cUSB.CloseHandle(cUSB.gHandle);
                if (!blnRet)
                {
                    blnRet = false;
                }
                else
                {
                }




                return blnRet;
            }
            catch (Exception e)
            {
                //メッセージ表示
                DialogResult result = MessageBox.Show(e.Message, "[" + GetType().Name + "]デバイスクローズ処理エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }


        /// <summary>
        /// デバイス状態監視処理
        /// </summary>
        /// <returns></returns>
        public bool WatchDevice()
        {
            //==============================================================================
            //Name             :WatchDevice()
            //Input            :void
            //Output           :bool
            //Description      :デバイス状態監視処理
            //==============================================================================

            bool blnRet = cUSB.WatchDeviceConnection();

            // Returns the result of cUSB.WatchDeviceConnection unchanged, and touches no state in
            // this class or in Glb.
            return blnRet;
        }




        /// <summary>
        /// Vendor Request 実施処理
        /// </summary>
        /// <param name="bmRequestType">bmRequestType</param>
        /// <param name="bRequest">bRequest</param>
        /// <param name="wValue"> wValue</param>
        /// <param name="wIndex">wIndex</param>
        /// <param name="wLength">wLength</param>
        /// <param name="Data">Data</param>
        /// <returns>処理の終了ステータスを返す。</returns>
        public virtual bool ReadVendor(byte bmRequestType, byte bRequest, UInt16 wValue, UInt16 wIndex, UInt16 wLength, ref Byte[] Data)
        {
            //==============================================================================
            //Name             :ReadVendor
            //Input            :bmRequestType, bRequest, wValue, wIndex, wLength, Byte[] Data
            //Output           :bool
            //Description      : Vendor Request 実施処理
            //==============================================================================

            bool blnRet = true;

            string strLogDisp;

            // Without an open handle nothing is allocated and false is returned.
            if (!IsDeviceOpened())
            {
                return false;
            }
            else
            {

                strLogDisp = string.Format("ReadVendor : Start ");



                //==============================================================================
                //処理
                //==============================================================================
                //変数定義
                Glb.st_getRequestParam.bmRequestType = bmRequestType;
                Glb.st_getRequestParam.bRequest = bRequest;
                // The 16-bit values are cast to short, and in the default unchecked context the
                // bits are kept. For example, wValue 0x8000 is stored as -32768 with the same bit
                // pattern.
                Glb.st_getRequestParam.wValue = (short)wValue;
                Glb.st_getRequestParam.wIndex = (short)wIndex;
                Glb.st_getRequestParam.wLength = (short)wLength;

                /////////////////////////////////////////////
                //Dataバッファをサイズ指定してメモリ確保
                IntPtr ptrGetRequestParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.st_getRequestParam)));
                //Dataバッファのポインタの作成
                Marshal.StructureToPtr(Glb.st_getRequestParam, ptrGetRequestParam, false);

                //////////////////////////////////////////
                //Dataバッファをサイズ指定してメモリ確保
                IntPtr ptrData = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(byte)) * wLength);
                //Dataバッファのポインタの作成
                Marshal.Copy(Data, 0, ptrData, wLength);
                //
                Glb.sDeviceRequest.pData = ptrData;

                //バッファをサイズ指定してメモリ確保
                IntPtr ptrDeviceRequest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.sDeviceRequest)));
                //バッファのポインタの作成
                Marshal.StructureToPtr(Glb.sDeviceRequest, ptrDeviceRequest, false);



                // Data must hold at least wLength bytes, or the Marshal.Copy before this call
                // throws. With no try/catch here, that exception reaches the caller. The native
                // buffer starts as a copy of Data, and GetRequest fills it in place.
                blnRet = cUSB.GetRequest(ptrGetRequestParam,
                                                Glb.sDeviceRequest.pData,
                                                Glb.st_getRequestParam.wLength);


                //取得データ格納
                Marshal.Copy(Glb.sDeviceRequest.pData, Data, 0, wLength);

                //メモリ解放
                Marshal.FreeHGlobal(ptrGetRequestParam);
                // Data has already been overwritten from the native buffer before this cleanup,
                // whatever GetRequest returned. Glb.sDeviceRequest.pData still holds the address
                // of this freed buffer afterwards.
                Marshal.FreeCoTaskMem(ptrData);
                Marshal.FreeHGlobal(ptrDeviceRequest);


                if (!blnRet)
                {
                    strLogDisp = string.Format("ReadVendor : Error! ");
                    blnRet = false;
                }
                else
                {


                }


                // true only when GetRequest succeeded.
                return blnRet;
            }

        }






        /// <summary>
        /// バルク転送
        /// </summary>
        /// <param name="pData"></param>
        /// <param name="dwLength"></param>
        /// <param name="dwIndex"></param>
        /// <returns>処理の終了ステータスを返す。</returns>
        public virtual bool BulkOut(ref byte[] pData, uint dwLength, ushort dwIndex)
        {
            //==============================================================================
            //Name             :BulkOut
            //Input            :byte[] pData, UInt32 dwLength, UInt16 dwIndex
            //Output           :bool
            //Description      :バルク転送
            //==============================================================================
            bool blnRet = true;



            //==============================================================================
            //処理
            //==============================================================================

            //変数定義
            Glb.st_SetSystemDataParam.dwSize = dwLength;
            // eSelector keeps only the low 8 bits of dwIndex, so 0x0102 becomes 0x02. dwLength is
            // cast to int for the allocation and copy, so pData must hold at least dwLength bytes.
            Glb.st_SetSystemDataParam.eSelector = (byte)dwIndex;
            //Dataバッファをサイズ指定してメモリ確保
            IntPtr ptrGetData = Marshal.AllocCoTaskMem((int)dwLength);
            //Dataバッファの内容を転送先へコピーします。
            Marshal.Copy(pData, 0, ptrGetData, (int)dwLength);
            // pGetData is set before the structure is marshaled, so the native side receives the
            // address of this unmanaged copy of pData.
            Glb.st_SetSystemDataParam.pGetData = ptrGetData;

            //バッファをサイズ指定してメモリ確保
            IntPtr ptrSetSystemDataParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.st_SetSystemDataParam)));
            //バッファのポインタの作成
            Marshal.StructureToPtr(Glb.st_SetSystemDataParam, ptrSetSystemDataParam, false);


            // The timeout is raised to 60000 only around this transfer.
            cUSB.SetTimeOutInfo(60000);
            if (cUSB.SetSystemData(ptrSetSystemDataParam) == false)
            {
                blnRet = false;
                int wCamaraStatus = 0;
                //カメラIF部ステータスコード取得
                USBInterfaceDef.st_LastErrorInfo strLastErrorInfo = new USBInterfaceDef.st_LastErrorInfo();
                // On failure the camera status from GetLastError is read into a local. The method
                // returns false whether or not GetLastError succeeds.
                if (cUSB.GetLastError(ref strLastErrorInfo))
                {
                    wCamaraStatus = (int)strLastErrorInfo.dwCamaraStatus;

                }
                else
                {

                }


            }

            // The timeout goes back to 5000, the value OpenDevice sets, on both success and
            // failure.
            cUSB.SetTimeOutInfo(5000);




            //メモリ解放
            Marshal.FreeCoTaskMem(ptrGetData);
            Marshal.FreeHGlobal(ptrSetSystemDataParam);

            return blnRet;
        }







        /// <summary>
        /// バスリセット検出ハンドラー
        /// </summary>
        /// <returns></returns>
        public bool BusResetHandler()
        {
            //変数定義
            IntPtr ptrResetCompleteEventInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(USBInterfaceDef.ResetCompleteEventInfo)));
            // Glb.ResetCompleteEventInfo is marshaled once. The same unmanaged buffer is passed to
            // every GetBusResetEvent poll and read back after each one.
            Marshal.StructureToPtr(Glb.ResetCompleteEventInfo, ptrResetCompleteEventInfo, false);
            bool blnRet;
            blnRet = false;

            // Polls every 100 ms for as long as both Glb.AppActive and Glb.ResetHandleEnable are
            // true. Clearing either flag ends the loop on its next pass, and the calling thread is
            // blocked until then.
            while (true)
            {
                if (Glb.AppActive)
                {
                    if (Glb.ResetHandleEnable)
                    {
                        cUSB.GetBusResetEvent(ptrResetCompleteEventInfo);
                        //取得データ格納
                        Glb.ResetCompleteEventInfo = (USBInterfaceDef.ResetCompleteEventInfo)Marshal.PtrToStructure(ptrResetCompleteEventInfo, typeof(USBInterfaceDef.ResetCompleteEventInfo));
                        
                        // A non-zero event code marks a reset. The code is cleared in Glb and
                        // ResetHandleEnable is switched off, so after one more sleep the next pass
                        // breaks out with blnRet true.
                        if (Glb.ResetCompleteEventInfo.bEventCode != 0)
                        {
                            Glb.ResetCompleteEventInfo.bEventCode = 0;
                            Glb.ResetHandleEnable = false;
                            blnRet = true;
                        }
                    }
                    else
                    {
                        break;
                    }          
                }
                else
                {
                    break;
                }
                Thread.Sleep(100);
            }



            //メモリ解放
            Marshal.FreeHGlobal(ptrResetCompleteEventInfo);

            // false means a flag was cleared before any non-zero event code arrived.
            return blnRet;
        }



        #endregion "メソッド定義"




    }
}
