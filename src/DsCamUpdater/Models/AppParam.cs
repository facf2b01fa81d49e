/*
 * Holds the application's settings in static state. InitDefaultParam builds a Param and fills it
 * with built-in defaults, then tries to replace it wholesale with the contents of
 * Settings/AppIni.xml next to the executable. XmlLoadEnd tells callers whether that file load
 * succeeded; any failure is swallowed and the defaults stay in place. InitDefaultParam must run
 * before xmlParam is read, because calling LoadXmlFile alone and failing leaves xmlParam null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace DsCamUpdater.Models
{
    public class AppParam
    {
        /// <summary>
        /// Private, so the class is used only through its static members.
        /// </summary>
        private AppParam()
        {
        }


        #region ------ { Enumeration

        /// <summary>
        /// XmlSerializer writes and reads these by member name, so the XML holds DS10 rather than
        /// the numeric value.
        /// </summary>
        public enum ECamType : int
        {
            DSRi2 = 0x7012,         // DSRi2
            DSQi2 = 0x7013,         // DSQi2
            DSFi3 = 0x7014,			// DSFi3
            DS10 = 0x7016,			// DS10
        }

        public enum FileType
        {
            file01 = 0x01,
            file02 = 0x02,
            file03 = 0x03,
            file04 = 0x04,
            file05 = 0x05,
            file06 = 0x06,
            file07 = 0x07,
            file08 = 0x08,
            file09 = 0x09,
            file10 = 0x0A,
            file11 = 0x0B,
            file12 = 0x0C,
            file13 = 0x0D,
            file14 = 0x0E,
            file15 = 0x0F,
        };

        #endregion ------ Enumeration

        #region ------ { Class

        /// <summary>
        ///	XMLファイル用クラス.
        /// </summary>
        [Serializable]
        [System.ComponentModel.DesignerCategory("code")]
        [System.Xml.Serialization.XmlType(AnonymousType = true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
        public class Param
        {
            /// <summary>
            /// Serialized as a CamInfo element under the Param root. SystemData becomes a
            /// SystemData element that wraps one SystemData child per entry.
            /// </summary>
            public ParamCamInfo CamInfo { get; set; }
            public SystemData[] SystemData { get; set; }
        } // --- class Param ---

        /// <summary>
        ///	XMLカメラ情報用クラス.
        /// </summary>
        [Serializable]
        [System.ComponentModel.DesignerCategory("code")]
        [System.Xml.Serialization.XmlType(AnonymousType = true)]
        public class ParamCamInfo
        {
            public ECamType CamType { get; set; }
        } // --- class ParamCamInfo ---

        #endregion ------ Class

        #region ------ { Member variable

        // XMLファイルパラメータクラス
        public static Param xmlParam { get; set; }
        public static bool XmlLoadEnd { get; set; }

        #endregion ------ Member variable

        #region ------ { Constructor
        // デフォルト値設定
        public static void InitDefaultParam()
        {
            xmlParam = new Param();

            // Must exist before SetDefaultParam assigns CamType, which would otherwise throw.
            xmlParam.CamInfo = new ParamCamInfo();

            // デフォルト値を読み込む
            SetDefaultParam();

            // XMLファイル読込
            LoadXmlFile();
        }
        #endregion ------ Constructor

        #region ------ { Public member method

        /// <summary>
        ///	パラメータのXMLファイル読み込み.
        /// </summary>
        public static void LoadXmlFile()
        {
            string m_filePath;
            Uri execUri = new Uri(Assembly.GetExecutingAssembly().Location);
            // Resolving a relative URI against the assembly's file URI replaces the file name, so
            // C:\App\DsCamUpdater.exe yields C:\App\Settings\AppIni.xml.
            m_filePath = new Uri(execUri, "./Settings/AppIni.xml").LocalPath;

            FileStream fs = null;
            XmlSerializer serializer = null;

            // Cleared first so that a failed reload reports false even after an earlier success.
            XmlLoadEnd = false;

            // XMLファイル読み込み
            try
            {
                using (fs = new FileStream(m_filePath, FileMode.Open, FileAccess.Read))
                {
                    serializer = new XmlSerializer(typeof(Param));
                    // Replaces the whole object. Elements missing from the file come back null or
                    // zero, not with the SetDefaultParam values.
                    xmlParam = (Param)serializer.Deserialize(fs);
                    XmlLoadEnd = true;
                }
            }
            catch
            {
            }
        } // --- LoadXmlFile() ---

        #endregion ------ Public member method

        #region ------ { Helper method

        /// <summary>
        ///	パラメータのデフォルト値設定.
        /// </summary>
        private static void SetDefaultParam()
        {
            // カメラ情報
            xmlParam.CamInfo.CamType = ECamType.DS10;
            // データ情報
            xmlParam.SystemData = new SystemData[1];
            // A single default entry; a loaded file can supply any number of entries.
            xmlParam.SystemData[0] = new SystemData();
            xmlParam.SystemData[0].FileType = FileType.file01;
            xmlParam.SystemData[0].FileName = "name.bin";

        } // --- SetDefaultParam() ---

        #endregion ------ Helper method
    }
}
