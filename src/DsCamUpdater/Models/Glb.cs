/*
 * Holds program-wide state as static members. This covers the version string, the flags polled by
 * DeviceControl.BusResetHandler, one instance of each USBInterfaceDef request or result structure,
 * and image and transfer settings. DeviceControl marshals several of these structures to and from
 * unmanaged memory around each USBInterface call. Their contents therefore reflect the last
 * request made through them.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DsCamUpdater.Models
{
    /// <summary>
    /// Every member is static, so all users in the process share one copy of each value.
    /// </summary>
    class Glb
    {
        //バージョン情報
        public const string strSwVersion = "1.0.0";


        /// <summary>
        /// BusResetHandler reads this on every poll and returns once it is false. It starts false,
        /// so that loop exits at once unless this is set beforehand.
        /// </summary>
        public static bool AppActive = false;


        /// <summary>
        /// Checked after AppActive. BusResetHandler sets it back to false itself after it sees a
        /// reset event, so it must be set to true again before each wait.
        /// </summary>
        public static bool ResetHandleEnable = false;

        /// <summary>
        /// These three use the names of Windows SetupAPI device-enumeration structures. DetailData
        /// and ifDetail are separate instances of the same type.
        /// </summary>
        public static USBInterfaceDef.SP_DEVICE_INTERFACE_DETAIL_DATA DetailData = new USBInterfaceDef.SP_DEVICE_INTERFACE_DETAIL_DATA();
        public static USBInterfaceDef.SP_DEVINFO_DATA InfoData = new USBInterfaceDef.SP_DEVINFO_DATA();
        public static USBInterfaceDef.SP_DEVICE_INTERFACE_DETAIL_DATA ifDetail = new USBInterfaceDef.SP_DEVICE_INTERFACE_DETAIL_DATA();

        public static USBInterfaceDef.st_TransSizeErrorEvent st_TransSizeErrorEvent = new USBInterfaceDef.st_TransSizeErrorEvent();
        public static USBInterfaceDef.st_CtrlCurEventInfo st_CtrlCurEvent = new USBInterfaceDef.st_CtrlCurEventInfo();
        public static USBInterfaceDef.st_CtrlCurrentParam st_CtrlCurrentPrm = new USBInterfaceDef.st_CtrlCurrentParam();
        public static USBInterfaceDef.st_CtrlSignalEventInfo st_CtrlSignalEvent = new USBInterfaceDef.st_CtrlSignalEventInfo();
        public static USBInterfaceDef.st_TransErrorEvent st_TransErrorEvent = new USBInterfaceDef.st_TransErrorEvent();

        /// <summary>
        /// OpenDevice overwrites this with the version the driver returns.
        /// </summary>
        public static USBInterfaceDef.st_Version st_Version = new USBInterfaceDef.st_Version();




        /// <summary>
        /// ReadVendor overwrites bmRequestType, bRequest, wValue, wIndex and wLength here on each
        /// call. It also sets sDeviceRequest.pData to a buffer it frees before returning, so that
        /// address is meaningful only during the call.
        /// </summary>
        public static USBInterfaceDef.st_getRequestParam st_getRequestParam = new USBInterfaceDef.st_getRequestParam();
        public static USBInterfaceDef.sDeviceRequest sDeviceRequest = new USBInterfaceDef.sDeviceRequest();

        public static USBInterfaceDef.st_setRequestParam st_setRequestParam = new USBInterfaceDef.st_setRequestParam();
        public static USBInterfaceDef.st_LastErrorInfo st_LastErrorInfo = new USBInterfaceDef.st_LastErrorInfo();

        public static USBInterfaceDef.st_ImageRecvEvent st_ImageRecvEvent = new USBInterfaceDef.st_ImageRecvEvent();
        public static USBInterfaceDef.st_CtrlAttributeInfo st_CtrlAttributeInfo = new USBInterfaceDef.st_CtrlAttributeInfo();


        public static USBInterfaceDef.st_ImageSupportInfo st_ImageSupportInfo = new USBInterfaceDef.st_ImageSupportInfo();
        public static USBInterfaceDef.st_ImageAttributeInfo st_ImageAttributeInfo = new USBInterfaceDef.st_ImageAttributeInfo();
        public static USBInterfaceDef.st_ImageAttributeParam st_ImageAttributeParam = new USBInterfaceDef.st_ImageAttributeParam();



        public static USBInterfaceDef.st_ImageTransferParam st_ImageTransferParam = new USBInterfaceDef.st_ImageTransferParam();
        public static USBInterfaceDef.st_ImageTransferInfo st_ImageTransferInfo = new USBInterfaceDef.st_ImageTransferInfo();
        public static USBInterfaceDef.st_SetImageCurrentParam st_SetImageCurrentParam = new USBInterfaceDef.st_SetImageCurrentParam();




        public static USBInterfaceDef.st_TransSetCurrentParam st_TransSetCurrentParam = new USBInterfaceDef.st_TransSetCurrentParam();
        public static USBInterfaceDef.st_TransGetCurrentParam st_TransGetCurrentParam = new USBInterfaceDef.st_TransGetCurrentParam();
        public static USBInterfaceDef.st_TransGetCurrentInfo st_TransGetCurrentInfo = new USBInterfaceDef.st_TransGetCurrentInfo();
        public static USBInterfaceDef.st_SystemSupportInfo st_SystemSupport = new USBInterfaceDef.st_SystemSupportInfo();
        public static USBInterfaceDef.st_GetSystemDataParam st_GetSystemDataParam = new USBInterfaceDef.st_GetSystemDataParam();
        /// <summary>
        /// BulkOut fills dwSize, eSelector and pGetData here on each call. pGetData likewise refers
        /// to memory that is freed before BulkOut returns.
        /// </summary>
        public static USBInterfaceDef.st_SetSystemDataParam st_SetSystemDataParam = new USBInterfaceDef.st_SetSystemDataParam();


        public static USBInterfaceDef.st_GetFrameParam st_GetFrameParam = new USBInterfaceDef.st_GetFrameParam();
        public static USBInterfaceDef.st_GetFrameInfo st_GetFrameInfo = new USBInterfaceDef.st_GetFrameInfo();
        public static USBInterfaceDef.st_BufferTable st_BufferTable = new USBInterfaceDef.st_BufferTable();
        public static USBInterfaceDef.st_ImageFooter st_ImageFooter = new USBInterfaceDef.st_ImageFooter();
        public static USBInterfaceDef.st_SetUsbModeParam st_SetUsbModeParam = new USBInterfaceDef.st_SetUsbModeParam();
        public static USBInterfaceDef.st_GetUsbModeParam st_GetUsbModeParam = new USBInterfaceDef.st_GetUsbModeParam();

        
        /// <summary>
        /// BusResetHandler writes this back after each poll and resets its bEventCode to 0 once a
        /// reset has been handled.
        /// </summary>
        public static USBInterfaceDef.ResetCompleteEventInfo ResetCompleteEventInfo = new USBInterfaceDef.ResetCompleteEventInfo();
        


        public static byte[]  m_TransBuff { get; set; }
        public static byte[]  m_ImageBuffTmp { get; set; }

        public static uint  m_ImageWidth { get; set; }
        public static uint  m_ImageHeight { get; set; }
        public static UInt64  m_ImageSize { get; set; }
        public static UInt64 m_FrameSize { get; set; }
        public static UInt16  m_ImageFormatIndex { get; set; }

		/// <summary>
		/// These bool auto-properties start as false, and m_iLogIndex starts at 1, when Glb is
		/// first initialized.
		/// </summary>
		public static bool m_bRecvEvent { get; set; } = false;
		public static bool m_bRecvImageFlag { get; set; } = false;
        public static bool m_bFirstRecvFlag { get; set; } = false;


        public static bool m_bSaveImageReqFlag { get; set; } = false;
        public static bool m_bSaveImageCmpFlag { get; set; } = false;

        public static bool m_bSaveImageRunningFlag { get; set; } = false;
        public static Int32 m_iLogIndex { get; set; } = 1;

        public static bool m_bImageParamLoadFlag { get; set; } = false;
        public static bool m_bLogStopFlag { get; set; } = false;

        public static bool m_bSysDataWritingFlag { get; set; } = false;

        public static bool m_bImageFormatDebugFlag { get; set; } = false;

        public static USBInterfaceDef.st_GetCtrlSupport st_GetCtrlSupport { get; set; } = new USBInterfaceDef.st_GetCtrlSupport();
        public static USBInterfaceDef.st_ImageCurrentInfo st_ImageCurrentInfo { get; set; } = new USBInterfaceDef.st_ImageCurrentInfo();
    }
}
