/*
 * Keeps the program's tunable values in one lazily created instance that is read from and written
 * to Settings.xml beside the executable. Each static upper-case property reaches that instance
 * through GetInstance, and most setters rewrite the whole file through Save. XmlSerializer writes
 * public fields only, so the private frame sizes always start at their in-code values.
 */
using System;

namespace InteractiveSurfaceDetectionSoftware
{
    public class Settings
    {
        [System.Xml.Serialization.XmlIgnore]
        private static Settings _Instance;
        /// <summary>
        /// Loads the settings from disk or generates new ones (used internaly)
        /// </summary>
        /// <returns></returns>
        private static Settings GetInstance()
        {
            // The first call builds defaults and lets LoadFromFile overwrite them. When no file
            // exists, Load sets the instance to null, and the check below turns that into fresh
            // defaults written out as a new file.
            if (_Instance == null)
            {
                _Instance = new Settings();
                // If the file is corrupt, the loader deletes it, and the defaults built here stay
                // in use unsaved until a setter runs.
                LoadFromFile();

                if (_Instance == null)
                {
                    _Instance = new Settings();
                    SaveToFile();
                }
            }
            return _Instance;
        }

        #region Settings Values / Properties
      
        /// <summary>
        /// Scales the per-pixel noise band as base²/(value·10000)+1. At 27 and a base depth of
        /// 2000, 2000/2700/100·2000+1 ≈ 15.8, so smaller depth changes are ignored.
        /// </summary>
        public byte NoiseThreshold = 27;

        public static byte NOISETHRESHOLD
        {
            get => GetInstance().NoiseThreshold;
            // Each assignment stores the field and then saves every setting, so it costs one file
            // write.
            set
            {
                GetInstance().NoiseThreshold = value;
                Save();
            }
        }
        public bool FlipHorizontally = false;
        public static bool FLIPHORIZONTALLY
        {
            get => GetInstance().FlipHorizontally;
            set
            {
                GetInstance().FlipHorizontally = value;
                Save();
            }
        }
        public bool FlipVertically = false;
        public static bool FLIPVERTICALLY
        {
            get => GetInstance().FlipVertically;
            set
            {
                GetInstance().FlipVertically = value;
                Save();
            }
        }
        /// <summary>
        /// When true, each stored base depth value moves one unit toward the live reading per frame
        /// whenever their difference is below 350.
        /// </summary>
        public bool DetectionBleed = true;
        public static bool DETECTIONBLEED
        {
            get => GetInstance().DetectionBleed;
            set
            {
                GetInstance().DetectionBleed = value;
                Save();
            }
        }
        /// <summary>
        /// Upper limit on how far in front of the base depth a change may be and still be marked as
        /// a detection.
        /// </summary>
        public short DetectionRangeFromWall = 250;
        public static short DETECTIONRANGEFROMWALL
        {
            get => GetInstance().DetectionRangeFromWall;
            set
            {
                GetInstance().DetectionRangeFromWall = value;
                Save();
            }
        }
        public short HightOffset = 0;
        public static short HIGHTOFFSET
        {
            get => GetInstance().HightOffset;
            set
            {
                GetInstance().HightOffset = value;
                Save();
            }
        }
        public byte MinimalObjectSize = 7;
        public static byte MINIMALOBJECTSIZE
        {
            get => GetInstance().MinimalObjectSize;
            set
            {
                GetInstance().MinimalObjectSize = value;
                Save();
            }
        }
        //in percentage
        public int RecallThreshold = 10;
        /// <summary>
        /// Stored as a whole percentage and returned as a fraction: 10 becomes 0.1. With a 512×424
        /// frame, at least 21,709 out-of-band pixels in the coloured depth view clear the base
        /// depth.
        /// </summary>
        public static float RECALLTHRESHOLD
        {
            get => GetInstance().RecallThreshold/100f; //in float format
        }

        public short TcpOutputPort = 3000;
        public static short TCPOUTPUTPORT
        {
            get => GetInstance().TcpOutputPort;
            set
            {
                GetInstance().TcpOutputPort = value;
                Save();
            }
        }
        /// <summary>
        /// Narrows the int field to short, so the stored port must stay within short range to read
        /// back unchanged.
        /// </summary>
        public static short CALOUTPUTPORT
        {
            get => (short)GetInstance().CallibrationOutputPort;
            set
            {
                GetInstance().CallibrationOutputPort = value;
                Save();
            }
        }
        public short CallibratorMargen = 100;
        /// <summary>
        /// Edge Offset in MM
        /// </summary>
        public static short CALLIBRATORMARGEN
        {
            get => GetInstance().CallibratorMargen;
            set
            {
                GetInstance().CallibratorMargen = value;
                Save();
            }
        }
        public int CallibrationOutputPort = 3010;

        //Not used in setting so far
        [System.Xml.Serialization.XmlIgnore]
        private int ColourFrameWidth = 1920;
        /// <summary>
        /// These sizes have no Save call and are not serialized, so a value set here lasts only for
        /// the running process.
        /// </summary>
        public static int COLOURFRAMEWIDTH
        {
            get => GetInstance().ColourFrameWidth;
            set
            {
                GetInstance().ColourFrameWidth = value;
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        private int ColourFrameHeight = 1080;
        public static int COLOURFRAMEHEIGHT
        {
            get => GetInstance().ColourFrameHeight;
            set
            {
                GetInstance().ColourFrameHeight = value;
            }
        }
        /// <summary>
        /// A stored base depth whose length differs from width×height (512×424 = 217,088) is
        /// discarded at startup.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private int DepthFrameWidth = 512;
        public static int DEPTHFRAMEWIDTH
        {
            get => GetInstance().DepthFrameWidth;
            set
            {
                GetInstance().DepthFrameWidth = value;
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        private int DepthFrameHeight = 424;
        public static int DEPTHFRAMEHEIGHT
        {
            get => GetInstance().DepthFrameHeight;
            set
            {
                GetInstance().DepthFrameHeight = value;
            }
        }
        #endregion

        #region Loading / Saving
        /// <summary>
        /// Loads the settings from disk
        /// </summary>
        private static void LoadFromFile()
        {
            try
            {
                XmlPersister.Load(String.Empty, "Settings", ref _Instance);
            }
            catch(Exception)
            {
                // A file that fails to deserialize is deleted, so a later start writes fresh
                // defaults.
                System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "Settings.xml");
            }
        }

        public static void Save()
        {
            SaveToFile();
        }
        /// <summary>
        /// Saves the settings to the disk.
        /// </summary>
        private static void SaveToFile()
        {
            XmlPersister.Save(String.Empty, "Settings", ref _Instance);
        }

        #endregion

    }
}
