/*
 * Holds the program's settings as one shared object, shown in a property grid through the
 * attributes on its properties and kept under HKEY_CURRENT_USER\Software\<company>\<product>. Load
 * and Save walk the public writable properties by reflection. Each value is stored as its ToString
 * text and parsed back according to the type of the property's current value. Port settings are
 * passed to two native libraries as they are set, and the sound theme is held by SoundManager.
 * Save compares skin and aspect with the values last loaded, and NeedRefresh reports whether they
 * changed.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using System.Reflection;

namespace VirtualV1
{
    public class Options : ILoadSave
    {
        /// <summary>
        /// These native entry points live in the api folder. The setters pass them a port number
        /// where 0 stands for the virtual device or for disabled GPS.
        /// </summary>
        [DllImport("api\\iV1VD.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint SetComPortV1(uint port);

        [DllImport("api\\GPSQuery.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint SetGPSComPort(uint port);

        [DllImport("api\\GPSQuery.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GetGPSComPort();
              
        /// <summary>
        /// The instance is created on first access, and its constructor reads the registry. The
        /// constructor is public, so other instances can exist beside this one.
        /// </summary>
        private static Options options = null;

        public static Options Instance
        {
            get
            {
                if (options == null)
                {
                    options = new Options();
                }
                return options;
            }    
        }

        /// <summary>
        /// These defaults survive when the registry lacks a value, because Load passes the current
        /// value's text as GetValue's default.
        /// </summary>
        private PopupSpeed popupSpeed = PopupSpeed.Fast;        
        private int visibleTime = 1500;        
        /// <summary>
        /// -1 sets every bit, matching the "All" text below.
        /// </summary>
        private int showOnAlertMask = (-1);
        private string showOnAlert = "All";        
        private AnchorStyles anchor = AnchorStyles.Bottom | AnchorStyles.Right;        
        /// <summary>
        /// 5/3 is about 1.667, one of the ratios the Aspect description lists.
        /// </summary>
        private float aspect = 5.0f/3.0f;        
        private string skin = "V1";        
        private bool needRestart = false;        
        private UInt32 comport = 0;
        private UInt32 gpsComPort = 0;
        /// <summary>
        /// These hold skin and aspect as of the last Load, for Save to compare against.
        /// </summary>
        private float loadedAspect;
        private String loadedSkin;
        private int alertLogSize = 1024000;        
        private bool alertLogEnabled = true;        
        private bool enableSound = true;        
        
        [BrowsableAttribute(true),
         CategoryAttribute("Interface"),
         TypeConverterAttribute(typeof(VirtualV1.DirectoryConverter)),
         Editor(typeof(VirtualV1.SkinEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public String Skin
        {
            get 
            {
                // A stored name that is not among the skins folder names falls back to the first
                // name, so Save writes back a name that exists.
                string[] skinNames = Display.getDirectoryNames("skins");

                if (Array.IndexOf(skinNames, skin) >= 0)
                    return skin;
                else
                    return skinNames[0]; 
            }
            set { skin = value; }
        }

        /// <summary>
        /// Returns the result of the last Save: true when skin or aspect differs from what Load
        /// last read.
        /// </summary>
        public bool NeedRefresh()
        {
            return needRestart;
        }

        [CategoryAttribute("Interface"), 
         DescriptionAttribute("The sound theme to use"),
         TypeConverterAttribute(typeof(VirtualV1.DirectoryConverter)),
         BrowsableAttribute(true)]
        public String Theme
        {
            // The value lives in SoundManager.Instance, so this class keeps no copy, and Load and
            // Save pass straight through to it.
            set { SoundManager.Instance.Theme = value; }
            get { return SoundManager.Instance.Theme; }
        }

        [CategoryAttribute("Communication"),
         DescriptionAttribute("Set to VirtualV1 or the com port to connect to (e.g. COM3).")]
        public String Port
        {
            set 
            {
                // For example, "COM3" and "com3" give 3, "COM259" gives 259 % 256 = 3, and
                // "VirtualV1" gives 0.
                if (value == "VirtualV1" || value == "V1VD" || value == "0")
                    comport = 0;
                else
                {
                    if (value.ToLower().StartsWith("com")) 
                        value = value.Substring(3);
                    // An unparsable value leaves comport unchanged and is logged, and the previous
                    // port is sent to the native library again.
                    try
                    {
                        comport = UInt32.Parse(value);
                        comport = comport % 256;
                    }
                    catch (Exception e) 
                    {
                        ErrorLog.WriteLine(e);
                    }
                }
                SetComPortV1(comport);
            }
            // The getter's text goes back through the setter unchanged, so Save writes "COM3" and
            // Load reads it back as port 3.
            get 
            {
                if(comport==0)
                    return "VirtualV1";
                else
                    return "COM"+comport;
            }
        }          

        [CategoryAttribute("GPS"),
         DescriptionAttribute("GPS Com port.  Set to 0 to disable GPS communication.")]
        public String GPSComPort
        {
            set
            {
                if (value == "disabled" || value == "0")
                    gpsComPort = 0;
                else
                {
                    if (value.ToLower().StartsWith("com"))
                        value = value.Substring(3);
                    try
                    {
                        gpsComPort = UInt32.Parse(value);
                        gpsComPort = gpsComPort % 256;
                    }
                    catch (Exception e)
                    {
                        ErrorLog.WriteLine(e);
                    }
                }
                // The setter follows the same rules as Port, with "disabled" in place of
                // "VirtualV1".
                SetGPSComPort(gpsComPort);
            }
            get
            {
                // Each read asks the native library for its port and stores the answer. The field
                // therefore follows what the library reports, not the last value set.
                gpsComPort = GetGPSComPort();
                if (gpsComPort == 0)
                    return "disabled";
                else
                    return "COM" + gpsComPort;
            }
        }
        
        [CategoryAttribute("Display"),
         DescriptionAttribute("The speed at which the popup appears and disappears.")]
        public PopupSpeed PopupSpeed
        {
            set {popupSpeed = value;}
            get {return popupSpeed;}
        }

        [BrowsableAttribute(false)]
        public int PopupEvents
        {
            get
            {
                int popupEvents = 1;
                // Slower speeds map to higher counts, from Slowest at 100 down to Instant at 1. A
                // value outside the listed cases also gives 1.
                switch (popupSpeed)
                {
                    case PopupSpeed.Slowest: popupEvents = 100; break;
                    case PopupSpeed.Slow: popupEvents = 50; break;
                    case PopupSpeed.Normal: popupEvents = 25; break;
                    case PopupSpeed.Fast: popupEvents = 12; break;
                    case PopupSpeed.Fastest: popupEvents = 6; break;
                    case PopupSpeed.Instant: popupEvents = 1; break;
                }
                return popupEvents;
            }
        }

        [CategoryAttribute("Display"),
         DescriptionAttribute("The length of time (in ms) for the display to stay visible.")]
        public int VisibleTime
        {
            // A negative time is ignored and the previous value is kept.
            set { if (value >= 0) visibleTime = value; }
            get { return visibleTime; }
        }

        [CategoryAttribute("Display"),
         DescriptionAttribute("What types of alerts to show the display on."),
         Editor(typeof(Utilities.FlaggedEnumEditor), typeof(UITypeEditor)),
         Utilities.WrappedEnum(typeof(AlertFlag))]
        public String ShowOnAlert
        {
            set 
            {
                try
                {
                    int newMask = 0;
                    String newValue = "";
                    // Each comma-separated name is trimmed and parsed ignoring case. The stored
                    // text uses the enum's own spelling, joined with ", ". The word all, in any
                    // case, stops the loop with mask -1 and text "All".
                    foreach (string str in value.Trim().Split(','))
                    {
                        string trimmed = str.Trim();
                        if (trimmed.Length > 0)
                        {
                            if (trimmed.ToLower() == "all")
                            {
                                newMask |= -1;
                                newValue = "All";
                                break;
                            }
                            // A name that is not in AlertFlag throws here. The catch then leaves
                            // both the mask and the text as they were and logs the exception.
                            AlertFlag flag = (AlertFlag)Enum.Parse(typeof(AlertFlag), trimmed, true);
                            newMask |= (int)flag;
                            newValue += flag.ToString() + ", ";
                        }
                    }
                    showOnAlertMask = newMask;
                    newValue = newValue.TrimEnd(" ,".ToCharArray());
                    // An empty or blank list gives mask 0 and the text "None".
                    if (newValue == "")
                        newValue = "None";
                    showOnAlert = newValue;
                }
                catch (Exception e) { ErrorLog.WriteLine(e); }
            }
            get { return showOnAlert; }
        }

        [BrowsableAttribute(false)]
        public int ShowOnAlertMask { get { return showOnAlertMask; } }

        [CategoryAttribute("Display"),
         DescriptionAttribute("Where to display the popup.")]
        public AnchorStyles Anchor
        {
            // AnchorStyles is a flags enum, saved as text such as "Bottom, Right". Enum.Parse in
            // Load turns that text back into the combined value.
            set { anchor = value; }
            get { return anchor; }
        }

        [CategoryAttribute("Display"),
         DescriptionAttribute("The aspect ratio of the display, 1.333, 1.667, and 1.786 are common.")]
        public float Aspect
        {
            set { aspect = value; }
            get { return aspect; }
        }

        [CategoryAttribute("Logging"),
         DescriptionAttribute("The maximum size of the alert log, in bytes.  Set to 0 for no limit, or 1 to create a new log every time.")]
        public int AlertLogSize
        {
            set { alertLogSize = value; }
            get { return alertLogSize; }
        }

        [CategoryAttribute("Logging")]
        [DescriptionAttribute("Enable basic logging of alerts")]
        public bool AlertLogEnabled
        {
            set { alertLogEnabled = value; }
            get { return alertLogEnabled; }
        }
        
        [CategoryAttribute("Interface"),
        DescriptionAttribute("Enable the alert sounds (Restart required for changes).")]
        public bool EnableSound
        {
            set { enableSound = value; }
            get { return enableSound; }
        }

        public Options() 
        {
            Load();
        }


        /// <summary>
        /// GetProperties returns only properties, so this field is saved and loaded through
        /// LogFiltered.
        /// </summary>
        public bool logFiltered = false;

        [CategoryAttribute("Logging"),
         DescriptionAttribute("Set to true if you want to log the filtered out messages from the V1.")]
        public bool LogFiltered
        {
            set { logFiltered = value; }
            get { return logFiltered; }
        }

        String alertLog = "./alertLog.txt";

        [CategoryAttribute("Logging")]
        [DescriptionAttribute("File to log to")]
        [Editor(typeof(CreateFileNameEditor), typeof(UITypeEditor))]
        public String AlertLog
        {
            set { alertLog = value; }
            get { return alertLog; }
        }
          
        /// <summary>
        /// A missing key is created here, which is what lets Save later open the same key for
        /// writing.
        /// </summary>
        public void Load()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\" + Application.CompanyName + "\\" + Application.ProductName);
                if (key == null)
                    key = Registry.CurrentUser.CreateSubKey("Software\\" + Application.CompanyName + "\\" + Application.ProductName);
                try
                {
                    PropertyInfo[] props = this.GetType().GetProperties();

                    foreach (PropertyInfo propInfo in props)
                    {
                        try
                        {
                            // Read-only properties such as PopupEvents and ShowOnAlertMask are
                            // skipped, so they are neither read nor written.
                            if (propInfo.CanWrite)
                            {
                                //get our current value and type
                                Object currVal = propInfo.GetValue(this, null);

                                //lookup the value in the registry, each time through a handle of its own:
                                //setting Theme plays the start-up sound, which reads Options.Instance and so
                                //runs a nested Load whose Close ends this key's handle under Mono
                                String regVal = Registry.GetValue(key.Name, propInfo.Name, currVal.ToString()) as String;

                                //check if it the same type as our current value
                                if (currVal.GetType() == regVal.GetType())
                                {
                                    // A string property takes the text through its own setter.
                                    // Port, Skin and ShowOnAlert therefore check registry text the
                                    // same way they check grid input.
                                    propInfo.SetValue(this, regVal, null);
                                }
                                else
                                {
                                    if (currVal is Enum)
                                    {
                                        // Enum text, including comma lists from flags enums,
                                        // parses ignoring case.
                                        Object enumVal = Enum.Parse(currVal.GetType(), regVal, true);
                                        propInfo.SetValue(this, enumVal, null);
                                    }
                                    else if (currVal is float)
                                    {
                                        // Floats and bools are parsed from the text Save wrote
                                        // with ToString.
                                        float floatVal = float.Parse(regVal);
                                        propInfo.SetValue(this, floatVal, null);
                                    }
                                    else if (currVal is bool)
                                    {
                                        bool boolVal = bool.Parse(regVal);
                                        propInfo.SetValue(this, boolVal, null);
                                    }
                                    else //must be an int
                                    {
                                        // VisibleTime and AlertLogSize come through this branch.
                                        int intVal = int.Parse(regVal);
                                        propInfo.SetValue(this, intVal, null);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A value that does not read back is logged and the other options still load.
                            ErrorLog.WriteLine(e, "Exception while loading option " + propInfo.Name);
                        }
                    }
                }
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
            }
			catch(Exception e)
			{
                ErrorLog.WriteLine(e, "Exception while loading options");
			}
            // These are recorded even when loading failed, so the restart check compares against
            // what is in memory after this Load.
            loadedAspect = aspect;
            loadedSkin = skin;
        }

        /// <summary>
        /// Writes each writable property's ToString text into the key that Load created.
        /// </summary>
        public void Save()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\" + Application.CompanyName + "\\" + Application.ProductName, true);
                try
                {                    
                    PropertyInfo[] props = this.GetType().GetProperties();
                    foreach (PropertyInfo propInfo in props)
                    {
                        if (propInfo.CanWrite)
                        {
                            //get our current value and type
                            Object currVal = propInfo.GetValue(this, null);
                            // Getters run here, so Skin writes its checked name and GPSComPort
                            // writes the port read from the native library.
                            key.SetValue(propInfo.Name, currVal.ToString());
                        }
                    }
                }
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLine(e);
            }

            // The comparison runs after writing. Saving with skin and aspect back at their loaded
            // values clears needRestart.
            if (loadedAspect != aspect || loadedSkin != skin)
                needRestart = true;
            else
                needRestart = false;
        }
    }
}
