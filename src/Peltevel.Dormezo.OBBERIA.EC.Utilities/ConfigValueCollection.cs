using System;
using System.Configuration;
using System.Net;
using System.IO;
using System.Reflection;

namespace Peltevel.Dormezo.OBBERIA.EC.Utilities
{
    /// <summary>
    /// Helper class used to read & store configuration values
    /// </summary>
    public class ConfigValueCollection
    {
        #region Constructors

        /// <summary>
        /// Initializes the ConfigValueCollection class. Reads the values from configuration file.
        /// </summary>
        static ConfigValueCollection()
        {
            // A missing or unparsable address falls back to loopback, because IPAddress.Parse
            // throws on null as well as on bad text.
            try { DMIPAddress = IPAddress.Parse(ConfigurationManager.AppSettings["DMIPAddress"]); }
            catch { DMIPAddress = IPAddress.Loopback; }

            // An invalid or missing port becomes 0. No positive default is applied here, unlike
            // the device ports below.
            try { DMSocketPort = Int32.Parse(ConfigurationManager.AppSettings["DMSocketPort"]); }
            catch { DMSocketPort = 0; }

            ImageFolderLocation = ConfigurationManager.AppSettings["ImageFolderLocation"];
            if (string.IsNullOrEmpty(ImageFolderLocation))
                ImageFolderLocation = @"C:" + Path.DirectorySeparatorChar + "BioImages" + Path.DirectorySeparatorChar;

            // Failure to create the folder is ignored, so later image writes may fail instead.
            try { if (!Directory.Exists(ImageFolderLocation)) Directory.CreateDirectory(ImageFolderLocation); }
            catch { }

            // Boolean.Parse accepts only "true" or "false" in any case, so any other text takes
            // the default.
            try { ShowVdmISO = Boolean.Parse(ConfigurationManager.AppSettings["ShowVdmISO"]); }
            catch { ShowVdmISO = true; }

            try { SaveVDMPreviewISOImages = Boolean.Parse(ConfigurationManager.AppSettings["SaveVDMPreviewISOImages"]); }
            catch { SaveVDMPreviewISOImages = false; }

            try { SaveVDMSampleISOImage = Boolean.Parse(ConfigurationManager.AppSettings["SaveVDMSampleISOImage"]); }
            catch { SaveVDMSampleISOImage = false; }

            try { SaveSDKSampleISOImage = Boolean.Parse(ConfigurationManager.AppSettings["SaveSDKSampleISOImage"]); }
            catch { SaveSDKSampleISOImage = false; }

            try { SaveSDKFaceJpegImage = Boolean.Parse(ConfigurationManager.AppSettings["SaveSDKFaceJpegImage"]); }
            catch { SaveSDKFaceJpegImage = false; }

            try { UseInProcessQSS = Boolean.Parse(ConfigurationManager.AppSettings["UseInProcessQSS"]); }
            catch { UseInProcessQSS = false; }

            // A parse failure leaves the property at 0, and the check below then replaces any
            // value of 0 or less with the default.
            try { IrisFrameRate = Int32.Parse(ConfigurationManager.AppSettings["IrisFrameRate"]); }
            catch { }
            if (IrisFrameRate <= 0)
                IrisFrameRate = 40;

            try { FingerprintFrameRate = Int32.Parse(ConfigurationManager.AppSettings["FingerprintFrameRate"]); }
            catch { }
            if (FingerprintFrameRate <= 0)
                FingerprintFrameRate = 40;

            try { FaceFrameRate = Int32.Parse(ConfigurationManager.AppSettings["FaceFrameRate"]); }
            catch { }
            if (FaceFrameRate <= 0)
                FaceFrameRate = 20;

            try { UseInteropBitmap = Boolean.Parse(ConfigurationManager.AppSettings["UseInteropBitmap"]); }
            catch { UseInteropBitmap = true; }

            // Type.GetType returns null for an unknown name without throwing, so a misnamed type
            // gives null rather than the default. Only a missing key, which throws on null, or a
            // malformed name reaches the fallback.
            try { IrisQSSManagerType = Type.GetType(ConfigurationManager.AppSettings["IrisQSSManager"]); }
            catch { IrisQSSManagerType = Type.GetType("Peltevel.Dormezo.OBBERIA.EC.QSS.Iris.IrisQSSManager, Client.QSSManagers, Version=1.0.0.0, Culture=neutral"); }

            try { FingerprintQSSManagerType = Type.GetType(ConfigurationManager.AppSettings["FingerprintQSSManager"]); }
            catch { FingerprintQSSManagerType = Type.GetType("Peltevel.Dormezo.OBBERIA.EC.QSS.Fingerprint.FingerprintQSSManager, Client.QSSManagers, Version=1.0.0.0, Culture=neutral"); }

            try { FaceQSSManagerType = Type.GetType(ConfigurationManager.AppSettings["FaceQSSManager"]); }
            catch { FaceQSSManagerType = Type.GetType("Peltevel.Dormezo.OBBERIA.EC.QSS.Face.FaceQSSManager, Client.QSSManagers, Version=1.0.0.0, Culture=neutral"); }

            try { ImageConverterType = Type.GetType(ConfigurationManager.AppSettings["ImageConverter"]); }
            catch { ImageConverterType = Type.GetType("Peltevel.Dormezo.OBBERIA.EC.QSS.ImageConverter.ImageConverter, Client.QSSManagers, Version=1.0.0.0, Culture=neutral"); }

            try { HeartBeat = Int32.Parse(ConfigurationManager.AppSettings["HeartBeat"]); }
            catch { }
            // HeartBeat defaults to 15 when it is absent or not positive.
            if (HeartBeat <= 0)
                HeartBeat = 15;

            VDMName = ConfigurationManager.AppSettings["VDMName"];
            if (string.IsNullOrEmpty(VDMName))
                VDMName = @"SOLLATRO Camera Vendor Device Manager";

            // CameraName has no default and may be null.
            CameraName = ConfigurationManager.AppSettings["CameraName"];
  

            try { VDMIPAddress = IPAddress.Parse(ConfigurationManager.AppSettings["VDMIPAddress"]); }
            catch { VDMIPAddress = IPAddress.Loopback; }

            try { UseIris = Boolean.Parse(ConfigurationManager.AppSettings["UseIris"]); }
            catch { UseIris = true; }

            // Ports default in per-modality series: XML 6666/6667/6664, video 7777/7778/7775, and
            // sample 8888/8889/8886 for iris, fingerprint and face. Values are not checked against
            // the 65535 upper limit.
            try { IrisXmlSocketPort = Int32.Parse(ConfigurationManager.AppSettings["IrisXmlSocketPort"]); }
            catch { }
            if (IrisXmlSocketPort <= 0)
                IrisXmlSocketPort = 6666;

            try { IrisVideoSocketPort = Int32.Parse(ConfigurationManager.AppSettings["IrisVideoSocketPort"]); }
            catch { }
            if (IrisVideoSocketPort <= 0)
                IrisVideoSocketPort = 7777;

            try { IrisSampleSocketPort = Int32.Parse(ConfigurationManager.AppSettings["IrisSampleSocketPort"]); }
            catch { }
            if (IrisSampleSocketPort <= 0)
                IrisSampleSocketPort = 8888;

            try { UseFingerprint = Boolean.Parse(ConfigurationManager.AppSettings["UseFingerprint"]); }
            catch { UseFingerprint = true; }

            try { FingerprintXmlSocketPort = Int32.Parse(ConfigurationManager.AppSettings["FingerprintXmlSocketPort"]); }
            catch { }
            if (FingerprintXmlSocketPort <= 0)
                FingerprintXmlSocketPort = 6667;

            try { FingerprintVideoSocketPort = Int32.Parse(ConfigurationManager.AppSettings["FingerprintVideoSocketPort"]); }
            catch { }
            if (FingerprintVideoSocketPort <= 0)
                FingerprintVideoSocketPort = 7778;

            try { FingerprintSampleSocketPort = Int32.Parse(ConfigurationManager.AppSettings["FingerprintSampleSocketPort"]); }
            catch { }
            if (FingerprintSampleSocketPort <= 0)
                FingerprintSampleSocketPort = 8889;

            try { UseFace = Boolean.Parse(ConfigurationManager.AppSettings["UseFace"]); }
            catch { UseFace = true; }

            try { FaceXmlSocketPort = Int32.Parse(ConfigurationManager.AppSettings["FaceXmlSocketPort"]); }
            catch { }
            if (FaceXmlSocketPort <= 0)
                FaceXmlSocketPort = 6664;

            try { FaceVideoSocketPort = Int32.Parse(ConfigurationManager.AppSettings["FaceVideoSocketPort"]); }
            catch { }
            if (FaceVideoSocketPort <= 0)
                FaceVideoSocketPort = 7775;

            try { FaceSampleSocketPort = Int32.Parse(ConfigurationManager.AppSettings["FaceSampleSocketPort"]); }
            catch { }
            if (FaceSampleSocketPort <= 0)
                FaceSampleSocketPort = 8886;

            // The log folder is the grandparent of the executing assembly's folder plus "Logs".
            // For example, an assembly in C:\App\bin gives C:\Logs. The folder is not created
            // here.
            LogFolderPath = Path.Combine(Directory.GetParent(Directory.GetParent(Assembly.GetExecutingAssembly().Location).ToString()).ToString(), "Logs");
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets a value of DM IP address
        /// </summary>
        public static IPAddress DMIPAddress { get; private set; }

        /// <summary>
        /// Gets a value of DM Socket Port
        /// </summary>
        public static Int32 DMSocketPort { get; private set; }

        /// <summary>
        /// Gets a location of image files
        /// </summary>
        public static String ImageFolderLocation { get; private set; }

        /// <summary>
        /// Gets a value that determines to show VDM processed ISO image in GUI or not
        /// </summary>
        public static Boolean ShowVdmISO { get; private set; }

        /// <summary>
        /// Gets a value that determines to save sampled low resolution ISO images sent by VDM in preview or not
        /// </summary>
        public static Boolean SaveVDMPreviewISOImages { get; private set; }

        /// <summary>
        /// Gets a value that determines to save high resolution ISO images in VDM sample or not
        /// </summary>
        public static Boolean SaveVDMSampleISOImage { get; private set; }

        /// <summary>
        /// Gets a value that determines to save high resolution ISO images created in SDK sample or not
        /// </summary>
        public static Boolean SaveSDKSampleISOImage { get; private set; }

        /// <summary>
        /// Gets a value that determines to save JPEG face image created in sample or not
        /// </summary>
        public static Boolean SaveSDKFaceJpegImage { get; private set; }

        /// <summary>
        /// Gets a value that determines to use inproc QSS or not
        /// </summary>
        public static Boolean UseInProcessQSS { get; private set; }

        /// <summary>
        /// Gets a frame rate for Iris. By default 40.
        /// </summary>
        public static Int32 IrisFrameRate { get; private set; }

        /// <summary>
        /// Gets a frame rate for Fingerprint. By default it is 40.
        /// </summary>
        public static Int32 FingerprintFrameRate { get; private set; }

        /// <summary>
        /// Gets a frame rate for Face. By default 20
        /// </summary>
        public static Int32 FaceFrameRate { get; private set; }

        /// <summary>
        /// Gets a value that determines to use InteropBitmap or not in GUI
        /// </summary>
        public static Boolean UseInteropBitmap { get; private set; }

        /// <summary>
        /// Gets a type of Iris QSS Manager
        /// </summary>
        public static Type IrisQSSManagerType { get; private set; }

        /// <summary>
        /// Gets a type of Fingerprint QSS manager
        /// </summary>
        public static Type FingerprintQSSManagerType { get; private set; }

        /// <summary>
        /// Gets a type of face QSS manager
        /// </summary>
        public static Type FaceQSSManagerType { get; private set; }

        /// <summary>
        /// Gets a type of image converter
        /// </summary>
        public static Type ImageConverterType { get; private set; }

        /// <summary>
        /// Gets a value that determines time interval between two communications made between client and server
        /// </summary>
        public static int HeartBeat { get; private set; }

        /// <summary>
        /// Gets a value of VDM Name
        /// </summary>
        public static string VDMName { get; private set; }

        /// <summary>
        /// Gets a value of camera name
        /// </summary>
        public static string CameraName { get; private set; }

        /// <summary>
        /// Gets a value of VDM IP address
        /// </summary>
        public static IPAddress VDMIPAddress { get; private set; }

        /// <summary>
        /// Gets a value that determines to use Iris or not
        /// </summary>
        public static bool UseIris { get; private set; }

        /// <summary>
        /// Gets a value of port on which Iris VDM listens for XML data on TCP socket
        /// </summary>
        public static int IrisXmlSocketPort { get; private set; }

        /// <summary>
        /// Gets a value of port on which Iris VDM listens for Video raw data on TCP socket
        /// </summary>
        public static int IrisVideoSocketPort { get; private set; }

        /// <summary>
        /// Gets a value of port on which Iris VDM listens for high resolution ISO sample image data on TCP socket
        /// </summary>
        public static int IrisSampleSocketPort { get; private set; }

        /// <summary>
        ///  Gets a value that determines to use Fingerprint or not
        /// </summary>
        public static bool UseFingerprint { get; private set; }

        /// <summary>
        /// Gets a value of port on which Fingerprint VDM listens for XML data on TCP socket
        /// </summary>
        public static int FingerprintXmlSocketPort { get; private set; }

        /// <summary>
        /// Gets a value of port on which Fingerprint VDM listens for Video raw data on TCP socket
        /// </summary>
        public static int FingerprintVideoSocketPort { get; private set; }

        /// <summary>
        /// Gets a value of port on which Fingerprint VDM listens for high resolution ISO sample image data on TCP socket
        /// </summary>
        public static int FingerprintSampleSocketPort { get; private set; }

        /// <summary>
        /// Gets a value that determines to use Face or not
        /// </summary>
        public static bool UseFace { get; private set; }

        /// <summary>
        /// Gets a value of port on which Face VDM listens for XML data on TCP socket
        /// </summary>
        public static int FaceXmlSocketPort { get; private set; }

        /// <summary>
        /// Gets a value of port on which Face VDM listens for the Raw data on TCP socket
        /// </summary>
        public static int FaceVideoSocketPort { get; private set; }

        /// <summary>
        /// Gets a value of port on which Face VDM listens for the sample data on TCP socket
        /// </summary>
        public static int FaceSampleSocketPort { get; private set; }

        /// <summary>
        /// Gets a value of log folder path to store captured logs
        /// </summary>
        public static String LogFolderPath { get; private set; }

        #endregion
    }
}
