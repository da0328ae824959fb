/*
 * Wraps a native embroidery engine library behind a static C# facade that exchanges XML strings
 * with it. Callers build an XmlEngineDocument, which is serialized to XML, passed to a native
 * entry point, and the XML the engine returns is deserialized into XmlDesignInfo or XmlEngineInfo.
 * Which library is used comes from the EngineDLL app setting: the static constructor prepends its
 * folder to PATH and picks the DllInterface subclass whose DLL name matches that file. Every
 * native call then goes through CallEngineAPI, which runs calls one at a time under a single lock,
 * looks up the entry point by name, and turns any nonzero return code into an exception named
 * through ErrorCodes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Configuration;

namespace Ixsara.Engines.WDCEmbEngine
{
    /// <summary>
    /// Target size element of the request; as float attributes both values are written on every
    /// serialization, so an unset size goes out as 0.
    /// </summary>
    public class location
    {
        [XmlAttribute]
        public float width;                                   // 0=undefined, points
        [XmlAttribute]
        public float height;                                  // 0=undefined, points
    }

    /// <summary>
    /// Output file names for the engine; string attributes left null are left out of the XML
    /// entirely rather than written empty.
    /// </summary>
    public class output
    {
        [XmlAttribute]
        public string trueview_file;
        [XmlAttribute]
        public string design_file;
        [XmlAttribute]
        public string design_version;
    }

    /// <summary>
    /// Shared placement element for every decoration kind; value-type attributes are always
    /// written, so each transform carries all five attributes, and scale goes out as 0 when the
    /// caller never sets it, since it alone has no initializer.
    /// </summary>
    public class transform
    {
        [XmlAttribute]
        public float scale;
        [XmlAttribute]
        public MirrorType mirror = MirrorType.none;
        [XmlAttribute]
        public float rotation = 0.0f;
        [XmlAttribute]
        public float dx = 0.0f;
        [XmlAttribute]
        public float dy = 0.0f;
    }

    /// <summary>
    /// Empty base type that lets one list hold every decoration kind; the element name chosen for
    /// each entry comes from the XmlArrayItem list on XmlEngineDocument.decorations.
    /// </summary>
    public class decoration
    {
    }

    /// <summary>
    /// A decoration that places an existing design file, picked by file name and colorway name; a
    /// null transform is omitted as a child element.
    /// </summary>
    public class design : decoration
    {
        [XmlAttribute]
        public string file;
        [XmlAttribute]
        public string colorway;
        public transform transform;
    }

    /// <summary>
    /// Text settings reused by both lettering kinds; enum attributes are written by member name, so
    /// unset fields go out as their zero members, e.g. justification="left", baseline="horizontal",
    /// auto_fit_mode="spacing".
    /// </summary>
    public class simple_lettering
    {
        [XmlAttribute]
        public string text;                                  // utf-8
        [XmlAttribute]
        public string alphabet_name;
        [XmlAttribute]
        public float height;                                 // 0=undefined
        [XmlAttribute]
        public bool bold;
        [XmlAttribute]
        public bool italic;
        [XmlAttribute]
        public float word_spacing;                           // 0=undefined
        [XmlAttribute]
        public Justification justification;
        [XmlAttribute]
        public Baseline baseline;
        [XmlAttribute]
        public float baseline_radius;                        // 0=undefined, points
        [XmlAttribute]
        public float baseline_length;                        // 0=undefined, points
        [XmlAttribute]
        public AutoFitMode auto_fit_mode;
    }

    /// <summary>
    /// Thread element used both in requests and in the engine's colorway results; color is an int
    /// attribute, so it is written even when 0, while null code, brand or description are omitted.
    /// </summary>
    public class thread
    {
        [XmlAttribute]
        public int color;                                      // abgr - takes precedence over brand/code
        [XmlAttribute]
        public string code;                                    // takes precedence over brand, but not over color
        [XmlAttribute]
        public string brand;                                   // used with code, but not with color
        [XmlAttribute]
        public string description;                             // used in aux_colors.pe
    }

    public class team_name_options
    {
        [XmlAttribute]
        public float name1_height;                           // 0=undefined, points
        [XmlAttribute]
        public float name2_height;                           // 0=undefined, points
        [XmlAttribute]
        public float name3_height;                           // 0=undefined, points
        [XmlAttribute]
        public TeamNameOutput output;
    }

    /// <summary>
    /// One roster entry; null names are dropped from the XML, so a one-line name needs only name1.
    /// </summary>
    public class team_name
    {
        [XmlAttribute]
        public string name1;                                 // utf-8
        [XmlAttribute]
        public string name2;                                 // utf-8
        [XmlAttribute]
        public string name3;                                 // utf-8
        public thread thread;                                // mandatory, except for TeamNameOutput::multiple_designs
    }

    public class lettering : decoration
    {
        public transform transform;
        public simple_lettering simple_lettering;
        public thread thread;                                // mandatory
    }

    /// <summary>
    /// Lettering repeated for several names; unlike plain lettering it adds options and a roster
    /// list.
    /// </summary>
    public class team_name_lettering : decoration
    {
        public transform transform;
        public simple_lettering simple_lettering;
        public thread thread;                                // mandatory
        public team_name_options team_name_options;
        /// <summary>
        /// Serializes as a team_names wrapper holding one team_name element per entry; the list is
        /// created up front, so an empty roster still writes an empty wrapper.
        /// </summary>
        [XmlArrayItem(typeof(team_name))]
        public List<team_name> team_names = new List<team_name>();
    }

    /// <summary>
    /// Freehand decoration loaded from a file, with its own transform and thread.
    /// </summary>
    public class scribble : decoration
    {
        [XmlAttribute]
        public string file;
        public transform transform;
        public thread thread;
    }

    /// <summary>
    /// Letters part of a monogram; is_initials is sent as the caller sets it and is not derived
    /// from text anywhere here.
    /// </summary>
    public class monogram_lettering
    {
        [XmlAttribute]
        public bool is_initials;                             // true if 2 or 3 characters, false otherwise
        [XmlAttribute]
        public string text;                                  // utf-8, may be upper and/or lower case
        [XmlAttribute]
        public MonogramLetteringStyle style;
        [XmlAttribute]
        public string alphabet_name;
        [XmlAttribute]
        public float height;                                 // 0=undefined
        public thread thread;
    }

    public class monogram_ornament
    {
        [XmlAttribute]
        public bool is_motif;                                // true if motif, false if block ornament
        [XmlAttribute]
        public string alphabet_name;
        [XmlAttribute]
        public string name;                                  // valid values depend on alphabet:
                                                             // e.g. "motif_01" for "script_motifs",
                                                             //      "block_01" for "block_ornaments"
        [XmlAttribute]
        public float width;                                  // 0=undefined, points
        [XmlAttribute]
        public float height;                                 // 0=undefined, points
        public transform transform;
        /// <summary>
        /// Written as a positions wrapper with one position element per entry holding the enum
        /// name, e.g. top_left; left null, the whole wrapper is omitted.
        /// </summary>
        [XmlArrayItem("position")]
        public List<MonogramOrnamentPosition> positions;     // specified for MonogramOrnamentStyle::cycle only
        [XmlAttribute]
        public MonogramOrnamentStyle style;
        public thread thread;
    }

    /// <summary>
    /// A monogram combines an optional lettering part and an optional ornament part, each omitted
    /// when null, under one outer transform.
    /// </summary>
    public class monogram : decoration
    {
        public transform transform;
        public monogram_lettering monogram_lettering;
        public monogram_ornament monogram_ornament;
    }

    /// <summary>
    /// Request root; its element name "xml" is shared with both result roots, so the type passed to
    /// Deserialize alone decides which shape is expected.
    /// </summary>
    [XmlRoot(ElementName = "xml")]
    public class XmlEngineDocument
    {
        public location location;
        public output output;
        /// <summary>
        /// Each listed subclass is written as an element named after the class, e.g. a lettering
        /// entry becomes a lettering element; a decoration subclass added later must also be listed
        /// here or the serializer rejects it.
        /// </summary>
        [XmlArrayItem(typeof(design)),
         XmlArrayItem(typeof(lettering)),
         XmlArrayItem(typeof(team_name_lettering)),
         XmlArrayItem(typeof(scribble)),
         XmlArrayItem(typeof(monogram))]
        public List<decoration> decorations = new List<decoration>();
    }

    /// <summary>
    /// Static entry point for all engine calls; its static constructor runs before first use, so
    /// configuration errors surface as a type initialization failure on the first call.
    /// </summary>
    public static class WDCEmbEngine
    {
        /// <summary>
        /// Order matters: PATH is changed before any native call, and CreateDLLInterface only
        /// builds managed objects, so no library is loaded until the first engine method runs.
        /// </summary>
        static WDCEmbEngine()
        {
            // Modify PATH for Core DLL references
            string engineDirectory = System.IO.Path.GetDirectoryName(EngineDll);
            // Prepending puts the engine folder ahead of every existing entry, e.g. "C:\eng" + ";"
            // + old PATH; the change applies to this process only.
            string path = Environment.GetEnvironmentVariable("PATH");
            string pathExtension = engineDirectory + ";" + path;
            Environment.SetEnvironmentVariable("PATH", pathExtension);

            // Chosen once and kept for the life of the process; changing the EngineDLL setting
            // later has no effect on which interface is used.
            dllInterface = CreateDLLInterface();
        }

        /// <summary>
        /// creates the appropriate DLLInterface derived instance based on the name provided by EngineDLL
        /// </summary>
        private static DllInterface CreateDLLInterface()
        {
            // Only the file name takes part in matching, so the folder part of the setting just
            // affects PATH.
            string fileName = System.IO.Path.GetFileName(EngineDll);
            Type[] typeList = typeof(DllInterface).Assembly.GetTypes();

            // Scans the assembly containing DllInterface, so only subclasses declared there are
            // candidates.
            foreach (Type type in typeList)
            {
                // Skipping abstract types leaves out DllInterface itself, which cannot be
                // constructed.
                if (type.IsSubclassOf(typeof(DllInterface)) && !type.IsAbstract)
                {
                    // Each candidate is instantiated just to ask its DLL name; construction is
                    // cheap because the subclasses have no fields and load nothing.
                    DllInterface dllInterface = type.GetConstructor(Type.EmptyTypes).Invoke(null) as DllInterface;
                    // Case is ignored, e.g. a setting of "c:\e\wdcembenginepos.dll" yields
                    // "wdcembenginepos.dll", which matches "WDCEmbEnginePOS.dll"; if two types
                    // reported the same name, the one GetTypes returns first would win.
                    if (dllInterface.GetDllName().Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return dllInterface;
                    }
                }
            }
           
            // Reached when no subclass reports the configured file name, which leaves the whole
            // class unusable for the process.
            throw new Exception("Unsupported engine dll name: " + fileName);
        }

        /// <summary>
        /// Recomputed on every read; a relative setting depends on the current directory at that
        /// moment, not on where the executable lives.
        /// </summary>
        public static string EngineDll
        {
            get 
            {
                // A missing setting gives null, which is not rooted and then reaches Path.Combine,
                // which rejects null with an exception.
                string appSettingsValue = ConfigurationManager.AppSettings["EngineDLL"];
                if (System.IO.Path.IsPathRooted(appSettingsValue))
                {
                    return appSettingsValue;
                }
                else
                {
                    return System.IO.Path.Combine(Environment.CurrentDirectory, appSettingsValue);
                }
            }
        }

        public static string EngineVersion
        {
            get
            {
                string engineFilename = EngineDll;
                System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(engineFilename);
                return " (" + System.IO.Path.GetFullPath(engineFilename) + ", " +
                       "ver " + fileVersionInfo.ProductMajorPart + "." +
                       fileVersionInfo.ProductMinorPart + "." +
                       fileVersionInfo.ProductBuildPart + "." +
                       fileVersionInfo.ProductPrivatePart + ", " +
                       System.IO.File.GetLastWriteTime(engineFilename).ToString() + ")";
            }
        }

        public static bool SupportsCreateDesign()
        {
            return dllInterface.SupportsCreateDesign();
        }

        /// <summary>
        /// The engine reports its info as XML; only the version part is overwritten afterwards.
        /// </summary>
        public static XmlEngineInfo GetEngineInfo()
        {
            // One slot for the single out parameter; reflection writes the out value back into
            // this array, which is why slot 0 is read after the call.
            object[] parameters = new object[1];
            CallEngineAPI("WDCEmbEngine_GetEngineInfo", parameters);
            string engineInfoXml = parameters[0] as string;
            XmlEngineInfo engineInfo = StringXmlSerializer.Deserialize<XmlEngineInfo>(engineInfoXml);

            // replace engine_version read from file with a structure populated from the dll
            System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(EngineDll);
            engineInfo.engine_info.engine_version = new engine_version
            {
                major = fileVersionInfo.ProductMajorPart,
                minor = fileVersionInfo.ProductMinorPart,
                build = fileVersionInfo.ProductBuildPart,
                privat = fileVersionInfo.ProductPrivatePart
            };

            return engineInfo;
        }

        public static XmlDesignInfo GetDesignInfo(string designFilename)
        {
            // Slot 0 carries the file name in, slot 1 is filled by the native out parameter.
            object[] parameters = new object[2] { designFilename, null };
            CallEngineAPI("WDCEmbEngine_GetDesignInfo", parameters);
            string designInfoXml = parameters[1] as string;
            return StringXmlSerializer.Deserialize<XmlDesignInfo>(designInfoXml);
        }

        /// <summary>
        /// Same marshalling as GetDesignInfo; only the native entry point differs.
        /// </summary>
        public static XmlDesignInfo GetDesignInfoAndTrueview(string designFilename)
        {
            object[] parameters = new object[2] { designFilename, null };
            CallEngineAPI("WDCEmbEngine_GetDesignInfoAndTrueview", parameters);
            string designInfoXml = parameters[1] as string;
            return StringXmlSerializer.Deserialize<XmlDesignInfo>(designInfoXml);
        }

        public static XmlDesignInfo GenerateTrueview(XmlEngineDocument xmlEngineDocument)
        {
            // The whole document, decorations included, is sent as one indented XML string rooted
            // at "xml".
            string xmlSpec = StringXmlSerializer.Serialize(xmlEngineDocument);
            object[] parameters = new object[2] { xmlSpec, null };
            CallEngineAPI("WDCEmbEngine_GenerateTrueview", parameters);
            string designInfoXml = parameters[1] as string;
            return StringXmlSerializer.Deserialize<XmlDesignInfo>(designInfoXml);
        }

        /// <summary>
        /// Only interfaces that declare WDCEmbEngine_GenerateDesign can serve this; on others
        /// CallEngineAPI throws, so callers check SupportsCreateDesign first.
        /// </summary>
        public static XmlDesignInfo GenerateDesign(XmlEngineDocument xmlEngineDocument)
        {
            string xmlSpec = StringXmlSerializer.Serialize(xmlEngineDocument);
            object[] parameters = new object[2] { xmlSpec, null };
            CallEngineAPI("WDCEmbEngine_GenerateDesign", parameters);
            string designInfoXml = parameters[1] as string;
            return StringXmlSerializer.Deserialize<XmlDesignInfo>(designInfoXml);
        }

        public static XmlDesignInfo GenerateLetteringPreview(XmlEngineDocument xmlEngineDocument)
        {
            string xmlSpec = StringXmlSerializer.Serialize(xmlEngineDocument);
            object[] parameters = new object[2] { xmlSpec, null };
            CallEngineAPI("WDCEmbEngine_GenerateLetteringPreview", parameters);
            string designInfoXml = parameters[1] as string;
            return StringXmlSerializer.Deserialize<XmlDesignInfo>(designInfoXml);
        }

        /// <summary>
        /// Single route for every native call; methodParams must match the target's parameter order
        /// and count, with null in each out slot.
        /// </summary>
        private static void CallEngineAPI(string methodName, object[] methodParams)
        {
            // One lock for all entry points, so at most one native call runs at a time across all
            // threads.
            lock (syncLock)
            {
                // The extern declarations are private static, hence NonPublic with Static; a name
                // that an interface does not declare, such as GenerateDesign on the first one,
                // returns null here.
                System.Reflection.MethodInfo method = dllInterface.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null)
                {
                    throw new Exception("Method " + methodName + " cannot be found in " + dllInterface.GetDllName());
                }
                // The native uint return comes back boxed and is unboxed directly; out parameters
                // are copied into methodParams as the call returns.
                uint rc = (uint)method.Invoke(null, methodParams);

                // Any nonzero code becomes an exception carrying its symbolic name, so failed
                // calls leave the out slot unread.
                if (rc != ErrorCodes.ERROR_SUCCESS)
                {
                    throw new Exception("Call to " + methodName + " failed.\nReturn code: " + ErrorCodes.GetErrorCode(rc));
                }
            }
        }

        /// <summary>
        /// Shared by every call of every entry point.
        /// </summary>
        private static object syncLock = new object();
        /// <summary>
        /// Assigned once in the static constructor and only read afterwards.
        /// </summary>
        private static DllInterface dllInterface;

    }

    /// <summary>
    /// Each subclass binds the same entry point names to a different library file; CallEngineAPI
    /// finds them by name through reflection, so the names must match exactly.
    /// </summary>
    abstract class DllInterface
    {
        public abstract string GetDllName();
        /// <summary>
        /// Defaults to true; a subclass that lacks GenerateDesign has to override this to false.
        /// </summary>
        public virtual bool SupportsCreateDesign() { return true; }
    }

    /// <summary>
    /// Declares every entry point except GenerateDesign, matching its SupportsCreateDesign
    /// override.
    /// </summary>
    class TrueviewDllInterface : DllInterface
    {
        private const string DllName = "WDCEmbEngine.dll";

        /// <summary>
        /// BStr marshalling hands back a string the native side allocates and the marshaller frees
        /// after copying it into the out parameter.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetEngineInfo( [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string engineInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetDesignInfo(string designFilename,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetDesignInfoAndTrueview(string designFilename,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateTrueview( string xmlSpec,
                                                                 [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateLetteringPreview(string xmlSpec,
                                                                         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);
        
        public override string GetDllName() { return DllName; }
        public override bool SupportsCreateDesign() { return false; }
    }

    /// <summary>
    /// Declares all six entry points, so every public method of WDCEmbEngine works with this
    /// library.
    /// </summary>
    class POSDllInterface : DllInterface
    {
        private const string DllName = "WDCEmbEnginePOS.dll";

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetEngineInfo([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string engineInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetDesignInfo(string designFilename,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetDesignInfoAndTrueview(string designFilename,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateTrueview(string xmlSpec,
                                                                 [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateLetteringPreview(string xmlSpec,
                                                                         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateDesign(string xmlSpec,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        public override string GetDllName() { return DllName; }
    }

    /// <summary>
    /// Same six entry points as the previous interface, bound to a different file.
    /// </summary>
    class EWADllInterface : DllInterface
    {
        private const string DllName = "WDCEmbEngineEWA.dll";

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetEngineInfo([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string engineInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetDesignInfo(string designFilename,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetDesignInfoAndTrueview(string designFilename,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateTrueview(string xmlSpec,
                                                                 [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateLetteringPreview(string xmlSpec,
                                                                         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateDesign(string xmlSpec,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        public override string GetDllName() { return DllName; }
    }

    /// <summary>
    /// Declares only engine info and design generation; the info and trueview calls fail in
    /// CallEngineAPI with a method-not-found exception when this library is selected.
    /// </summary>
    class JanomeDllInterface : DllInterface
    {
        private const string DllName = "WDCEmbEngineJanome.dll";

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GetEngineInfo([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string engineInfoXml);

        [System.Runtime.InteropServices.DllImport(DllName, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint WDCEmbEngine_GenerateDesign(string xmlSpec,
                                                               [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string designInfoXml);

        public override string GetDllName() { return DllName; }
    }

    /// <summary>
    /// Symbolic names for return codes; every public static field here must be an int, since
    /// GetErrorCode casts each one.
    /// </summary>
    class ErrorCodes
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_INTERNAL_ERROR = 1359;
        public const int ERROR_INVALID_VERSION = 0x20000100;
        public const int ERROR_FILE_VERSION_OBSOLETE = 0x20000106;
        public const int ERROR_INVALID_DESIGN_EXTENTS_STITCH = 0x21000014;
        public const int ERROR_UNSUPPORTED_HOOP_FOR_JEF = 0x21000016;
        public const int ERROR_UNSUPPORTED_HOOP_FOR_SEW = 0x21000017;
        public const int ERROR_INVALID_HOOP_FOR_MACHINE_MODEL = 0x21000018;
        public const int ERROR_TOO_MANY_GIGA_HOOPINGS = 0x21000022;
        public const int ERROR_TOO_MANY_STITCHES_FOR_OLD_JANOME_MACHINE = 0x21000030;
        public const int ERROR_OBJECT_NOT_COVERED_BY_HOOPINGS = 0x21000031;
        public const int ERROR_COLOR_SECTION_TOO_BIG = 0x21000032;
        public const int ERROR_DESIGN_EXCEEDS_MACHINE_STITCH_AREA = 0x21000033;
        public const int ERROR_BAD_PTR = 0x22100001;
        public const int ERROR_NOT_A_SINGLE_LETTERING_DESIGN = 0x22100010;
        public const int ERROR_INCORRECT_XML_DATA_STRUCTURE = 0x22100011;
        public const int ERROR_INVALID_FILENAME = 0x22100013;
        public const int ERROR_INVALID_SCRIBBLE_DESIGN = 0x22100021;

        /// <summary>
        /// Return the name corresponding to a return code
        /// </summary>
        /// <param name="rc">engine return code</param>
        /// <returns>string</returns>
        public static string GetErrorCode(uint rc)
        {
            // Fallback text when no constant matches, e.g. rc 7 gives "0x7".
            string errorCode = "0x" + rc.ToString("X");

            System.Reflection.FieldInfo[] fields = typeof(ErrorCodes).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            foreach (System.Reflection.FieldInfo field in fields)
            {
                // Constants are read back through reflection, so adding a constant is enough to
                // make it reportable.
                int errorCodeValue = (int)field.GetValue(null);
                // The int and uint are compared after widening both, e.g. 0x22100011 matches and
                // yields "ERROR_INCORRECT_XML_DATA_STRUCTURE"; the first field with an equal value
                // wins.
                if (errorCodeValue == rc)
                {
                    errorCode = field.Name;
                    break;
                }
            }
            return errorCode;
        }
    }

    /// <summary>
    /// Result root returned by every design call; deserialization throws on any element or
    /// attribute not declared in these classes.
    /// </summary>
    [XmlRoot(ElementName = "xml")]
    public class XmlDesignInfo
    {
        public design_info design_info;
    }

    /// <summary>
    /// Summary of a design as the engine reports it; a new field in the engine's output needs a
    /// matching member here, or reading it fails.
    /// </summary>
    public class design_info
    {
        /// <summary>
        /// Read from a colorways wrapper whose children are named colorway.
        /// </summary>
        [XmlArrayItem("colorway")]
        public List<Colorway> colorways;
        /// <summary>
        /// No item name is set, so entries are read from stop_record elements inside a
        /// stop_sequence wrapper.
        /// </summary>
        public List<stop_record> stop_sequence;
        [XmlAttribute]
        public string machine_name;
        [XmlAttribute]
        public int num_stitches;
        [XmlAttribute]
        public int num_colours;
        [XmlAttribute]
        public int num_trims;
        [XmlAttribute]
        public int num_objects;
        [XmlAttribute]
        public int num_colour_changes;
        [XmlAttribute]
        public double height;
        [XmlAttribute]
        public double width;
    }

    /// <summary>
    /// The XmlRoot name only applies when a Colorway is the document root; inside design_info the
    /// name comes from the array item setting.
    /// </summary>
    [XmlRoot(ElementName = "colorway")]
    public class Colorway
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public int bkg_color;
        public List<thread> threads;
        [XmlAttribute]
        public string file;

        /// <summary>
        /// Shows the colorway by its name alone.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }

    public class stop_record
    {
        [XmlAttribute]
        public int color_idx;
        [XmlAttribute]
        public int num_stitches;
        [XmlAttribute]
        public string element;

        /// <summary>
        /// Gives text such as "2: 350 stitches" for color_idx 2 and num_stitches 350.
        /// </summary>
        public override string ToString()
        {
            return color_idx + ": " + num_stitches + " stitches";
        }
    }

    /// <summary>
    /// String round trip between the XML classes and the text passed to and from the engine;
    /// reading is strict, writing is indented.
    /// </summary>
    public static class StringXmlSerializer
    {
        /// <summary>
        /// Throwing here makes any unexpected element abort the read, with its line and column and
        /// what was expected instead.
        /// </summary>
        private static void serializer_UnknownElement(object sender, XmlElementEventArgs e)
        {
            throw new Exception("Unknown Element encountered at (" + e.LineNumber + ", " + e.LinePosition + "): " + e.Element.Name + ". Expected: " + e.ExpectedElements);
        }

        private static void serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            throw new Exception("Unknown Attribute encountered at (" + e.LineNumber + ", " + e.LinePosition + "): " + e.Attr.Name + ". Expected: " + e.ExpectedAttributes);
        }

        public static T Deserialize<T>(string xmlData) where T : class
        {
            return Deserialize<T>(xmlData, null);
        }

        public static T Deserialize<T>(string xmlData, XmlAttributeOverrides overrides) where T : class
        {
            // Only the constructor without overrides reuses the serialization assembly it generates;
            // the one with overrides generates and loads a new one on every call.
            XmlSerializer serializer = overrides == null ? new XmlSerializer(typeof(T)) : new XmlSerializer(typeof(T), overrides);
            return FastDeserialize<T>(xmlData, serializer);
        }

        /// <summary>
        /// Accepts a prepared serializer so a caller can build it once and reuse it across calls.
        /// </summary>
        public static T FastDeserialize<T>(string xmlData, XmlSerializer serializer) where T : class
        {
            using (System.IO.StringReader stringReader = new System.IO.StringReader(xmlData))
            using (System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(stringReader))
            {
                // With no resolver, the reader does not fetch external resources named in the
                // input.
                xmlReader.XmlResolver = null;
                // Handlers attach to the serializer passed in, so a reused serializer gains
                // another pair of subscriptions on each call.
                serializer.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);
                serializer.UnknownElement += new XmlElementEventHandler(serializer_UnknownElement);
                return serializer.Deserialize(xmlReader) as T;
            }
        }

        public static string Serialize<T>(T xmlObject) where T : class
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return FastSerialize<T>(xmlObject, serializer);
        }

        /// <summary>
        /// A StringWriter reports UTF-16, so the XML declaration says utf-16, which fits the
        /// Unicode string passed to the engine.
        /// </summary>
        public static string FastSerialize<T>(T xmlObject, XmlSerializer serializer) where T : class
        {
            using (System.IO.StringWriter stringWriter = new System.IO.StringWriter())
            using (System.Xml.XmlTextWriter xmlWriter = new System.Xml.XmlTextWriter(stringWriter))
            {
                xmlWriter.Formatting = System.Xml.Formatting.Indented;
                // The serializer also adds the standard xsi and xsd namespace declarations to the
                // root element.
                serializer.Serialize(xmlWriter, xmlObject);
                return stringWriter.ToString();
            }
        }
    }

    /// <summary>
    /// Root returned by the engine info call, sharing the "xml" element name with the other roots.
    /// </summary>
    [XmlRoot(ElementName = "xml")]
    public class XmlEngineInfo
    {
        public engine_info engine_info;
    }

    public class engine_version
    {
        [XmlAttribute]
        public int major;
        [XmlAttribute]
        public int minor;
        [XmlAttribute]
        public int build;
        /// <summary>
        /// The XML attribute is named "private"; the field is spelled differently because private
        /// is a C# keyword.
        /// </summary>
        [XmlAttribute("private")]
        public int privat;
    }

    public class engine_info
    {
        public engine_version engine_version;
        /// <summary>
        /// Read from an alphabets wrapper with one alphabet element per entry.
        /// </summary>
        public List<alphabet> alphabets;
    }

    public class alphabet
    {
        [XmlAttribute]
        public string name;
    }

    /// <summary>
    /// Like every enum here, it is written to XML by member name, not by number, so renaming a
    /// member changes the XML while renumbering does not.
    /// </summary>
    public enum MirrorType
    {
        none=0,
        horizontal=1,
        vertical=2,
        both=3
    }

    /// <summary>
    /// Text alignment choice for lettering; the default when unset is left.
    /// </summary>
    public enum Justification
    {
        left=0,
        right=1,
        centre=2,
        fit=3
    }

    /// <summary>
    /// Shape the lettering follows; baseline_radius and baseline_length are separate fields beside
    /// it.
    /// </summary>
    public enum Baseline
    {
        horizontal=0,
        circle_cw=1,
        circle_ccw=2,
        vertical=3,
        horizontal_fixed=4,
        vertical_fixed=5
    }

    /// <summary>
    /// Written as the auto_fit_mode attribute; spacing is what an unset field sends.
    /// </summary>
    public enum AutoFitMode
    {
        spacing=0,
        letter=1,
        letter_prop=2,
        whole=3,
        whole_prop=4
    }

    /// <summary>
    /// Decides whether a roster yields one design or several; with multiple_designs the per-name
    /// thread may be left out.
    /// </summary>
    public enum TeamNameOutput
    {
        single_design_team_lettering=0,
        multiple_designs=1
    }

    /// <summary>
    /// Sixteen numbered styles, written as style_01 to style_16.
    /// </summary>
    public enum MonogramLetteringStyle
    {
        style_01=0,
        style_02=1,
        style_03=2,
        style_04=3,
        style_05=4,
        style_06=5,
        style_07=6,
        style_08=7,
        style_09=8,
        style_10=9,
        style_11=10,
        style_12=11,
        style_13=12,
        style_14=13,
        style_15=14,
        style_16=15
    }

    /// <summary>
    /// For cycle, the ornament's positions list supplies the placements.
    /// </summary>
    public enum MonogramOrnamentStyle
    {
        mirrors=0,
        duplicates=1,
        cycle=2
    }

    /// <summary>
    /// Nine cells of a three by three grid, written as position elements inside the ornament's
    /// positions list.
    /// </summary>
    public enum MonogramOrnamentPosition
    {
        top_left=0,
        top_centre=1,
        top_right=2,
        centre_left=3,
        centre_centre=4,
        centre_right=5,
        bottom_left=6,
        bottom_centre=7,
        bottom_right=8
    }

}
