/*
 * Builds an index of Arduino hardware platforms from disk and looks boards up in it. The
 * constructor scans two kinds of location: the configured hardware folders and the downloaded
 * package folders. Any folder that holds both boards.txt and platform.txt becomes an
 * ArduinoPlatform2, stored under a lower-case "vendor:arch" key. Each platform reads its boards
 * file into ArduinoBoard2 objects, which collect properties, USB identities and option menus.
 * FindBoard splits a full board ID to find the platform and then the board. LoadEsp32Platform
 * builds one platform from ESP32 files that are downloaded once and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using System.IO;
using MeldeTia.Tools;
using Dravidor;
using BSPEngine;
using VisualGDBProjectHelpers;

class ArduinoBoardIndex
{
    /// <summary>
    /// The comparer ignores case, and keys are also lower-cased when stored. A later folder that
    /// yields the same key replaces the earlier platform, so package folders win over hardware
    /// folders.
    /// </summary>
    public readonly Dictionary<string, ArduinoPlatform2> Platforms = new Dictionary<string, ArduinoPlatform2>(StringComparer.InvariantCultureIgnoreCase);
    public ArduinoBoardIndex(VariableManager settings, ArduinoSettings arduinoSettings)
    {
        // Macros in each root are expanded first. An exception while scanning one root is logged,
        // and the scan goes on with the next root.
        foreach (string root in arduinoSettings.HardwareDirectories.EnsureNotNull())
        {
            try
            {
                string hw = settings.ExpandMacros(root);
                if (Directory.Exists(hw))
                {
                    foreach (string vendor in Directory.GetDirectories(hw))
                    {
                        foreach (string arch in Directory.GetDirectories(vendor))
                        {
                            string platformFile = Path.Combine(arch, PlatformFileName);
                            string boardsFile = Path.Combine(arch, BoardsFileName);
                            // An architecture folder that lacks either file is skipped without a
                            // message.
                            if (File.Exists(boardsFile) && File.Exists(platformFile))
                            {
                                // For example, folders "Arduino" and "AVR" give the key
                                // "arduino:avr".
                                Platforms[(Path.GetFileName(vendor) + ":" + Path.GetFileName(arch)).ToLower()] = new ArduinoPlatform2(Path.GetFileName(vendor), Path.GetFileName(arch), platformFile, boardsFile);
                            }
                        }
                    }
                }
            }
            catch (Exception eb)
            {
                Logger.ErrorLog.LogException(eb, "failed to scan " + root);
            }
        }


        // The expected layout is root\packages\<vendor>\hardware\<arch>\<version>, and each
        // version folder holds the two text files.
        foreach (string root in arduinoSettings.DownloadedPackageDirectories.EnsureNotNull())
        {
            try
            {
                string hw = settings.ExpandMacros(root + "\\packages");
                if (Directory.Exists(hw))
                {
                    foreach (string vendor in Directory.GetDirectories(hw))
                    {
                        string archDir = vendor + "\\hardware";
                        if (Directory.Exists(archDir))
                            foreach (string hwVendor in Directory.GetDirectories(archDir))
                            {
                                // Every valid version folder writes to the same key, so the
                                // version that comes last in VersionComparer order is the one
                                // kept.
                                foreach (string version in Directory.GetDirectories(hwVendor).OrderBy(Path.GetFileName, new VersionComparer(false)))
                                {
                                    string platformFile = Path.Combine(version, PlatformFileName);
                                    string boardsFile = Path.Combine(version, BoardsFileName);
                                    if (File.Exists(boardsFile) && File.Exists(platformFile))
                                    {
                                        Platforms[(Path.GetFileName(vendor) + ":" + Path.GetFileName(hwVendor)).ToLower()] = new ArduinoPlatform2(Path.GetFileName(vendor), Path.GetFileName(hwVendor), platformFile, boardsFile);
                                    }
                                }
                            }
                    }
                }
            }
            catch (Exception eb)
            {
                Logger.ErrorLog.LogException(eb, "failed to scan " + root);
            }
        }
    }

    /// <summary>
    /// The ID is split at its last colon. For example, "arduino:avr:uno" gives the platform key
    /// "arduino:avr" and the board "uno". An ID with no colon throws. An unknown platform or board
    /// returns null, and both lookups ignore case.
    /// </summary>
    public ArduinoBoard2 FindBoard(string id)
    {
        int len = id.LastIndexOf(':');
        if (len == -1)
            throw new Exception("Invalid Arduino board ID: " + id);

        ArduinoPlatform2 platform;
        if (!Platforms.TryGetValue(id.Substring(0, len), out platform))
            return null;

        string boardID = id.Substring(len + 1);
        return platform.Boards.FirstOrDefault(b => StringComparer.InvariantCultureIgnoreCase.Compare(b.Id, boardID) == 0);
    }

    public const string BoardsFileName = "boards.txt";
    public const string PlatformFileName = "platform.txt";

    /// <summary>
    /// The downloaded text is cached in the data directory under the given name. Once that file
    /// exists it is reused and never fetched again. An empty download is not written, but the path
    /// is returned anyway.
    /// </summary>
    private static string DownloadFile(string url, string name)
    {
        string path = Path.Combine(HostHelpers.UnnormalizedDataDirectory, name);
        if (!File.Exists(path))
        {
            string data = HostHelpers.CreateWebClient().DownloadString(url);
            if (!string.IsNullOrEmpty(data))
                File.WriteAllText(path, data);
        }
        return path;
    }

    /// <summary>
    /// The result is checked after parsing: the platform name must contain "ESP32" in any case, and
    /// there must be at least one board. Otherwise an exception is thrown.
    /// </summary>
    public static ArduinoPlatform2 LoadEsp32Platform()
    {
        string boardsFile = DownloadFile("https://raw.githubusercontent.com/espressif/arduino-esp32/master/boards.txt", "ESP32ArduinoBoards.txt");
        string platformFile = DownloadFile("https://raw.githubusercontent.com/espressif/arduino-esp32/master/platform.txt", "ESP32ArduinoPlatform.txt");
        var esp32 = new ArduinoPlatform2("espressif", "esp32", platformFile, boardsFile);
        if (!esp32.Name.ContainsInsensitive("ESP32"))
            throw new Exception("Unexpected ESP32 platform name: " + esp32.Name);

        if (esp32.Boards.Count == 0)
            throw new Exception("Unexpected empty ESP32 platform");

        return esp32;
    }

    /// <summary>
    /// One vendor/architecture pair, holding its display name, its directory and the boards parsed
    /// from its boards file.
    /// </summary>
    public class ArduinoPlatform2
    {
        public readonly string Name;
        public readonly string Vendor, PlatformId;
        public readonly string PlatformDirectory;
        public string VendorPlatformKey => Vendor + ":" + PlatformId;
        public override string ToString()
        {
            return Name;
        }

        public List<ArduinoBoard2> Boards = new List<ArduinoBoard2>();
        /// <summary>
        /// The last parameter is the boards file. Name comes from the "name" entry in the platform
        /// file; the last such entry wins, and Name stays null if there is none.
        /// </summary>
        public ArduinoPlatform2(string vendor, string platformId, string platformFile, string path)
        {
            this.Vendor = vendor;
            PlatformDirectory = Path.GetDirectoryName(platformFile);
            this.PlatformId = platformId;

            foreach (var kv in PackageListViewModel.ReadEntries(platformFile))
            {
                if (kv.NormalizedKey == "name")
                    this.Name = kv.Value;
            }

            // A board is created the first time its tag appears as the first key part. NewBoard
            // also appends it to Boards, so Boards keeps the order in which tags first appear.
            Dictionary<string, ArduinoBoard2> BoardsByTag = new Dictionary<string, ArduinoBoard2>();
            // These are menu titles from lines such as "menu.cpu=Processor", which stores
            // "Processor" under "cpu". A board's menu gets its title only if the menu line comes
            // before that board's first option for the menu.
            Dictionary<string, string> MenuValues = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var kv in PackageListViewModel.ReadEntries(path))
            {
                var tokens = kv.KeyParts;
                // Keys with a single part are ignored.
                if (tokens.Length >= 2 && tokens[0] == "menu")
                    MenuValues[tokens[1]] = kv.Value;
                else if (tokens.Length >= 2)
                    BoardsByTag.GetOrInsert(tokens[0], NewBoard).ParseOption(tokens, kv.Value, MenuValues);
            }

            // Tags that never had a "name" key are dropped here, for example tags that only carry
            // menu titles.
            Boards.RemoveAll(b => b.Name == null);
        }

        private ArduinoBoard2 NewBoard(string tag)
        {
            var result = new ArduinoBoard2(tag);
            Boards.Add(result);
            return result;
        }
    }

    public class ArduinoBoard2
    {
        public readonly string Id;
        /// <summary>
        /// Indexed by the N in "vid.N" and "pid.N". The array grows on demand and stays null when
        /// the board lists no USB IDs.
        /// </summary>
        public UsbIdentity[] UsbIdentities;

        public string Name => Properties.GetOrDefault("name");

        /// <summary>
        /// Menus are kept in first-seen order. BoardMenuDict finds a menu by its ID, ignoring case.
        /// </summary>
        public readonly List<BoardMenu> Menus = new List<BoardMenu>();
        Dictionary<string, BoardMenu> BoardMenuDict = new Dictionary<string, BoardMenu>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Keys have the board tag removed, so "uno.upload.speed" is stored as "upload.speed".
        /// </summary>
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Returns null when the board has no menus. Otherwise it returns a single group with one
        /// enumerated entry per menu.
        /// </summary>
        public PropertyList ToPropertyList()
        {
            if (Menus.Count == 0)
                return null;
            return new BSPEngine.PropertyList()
            {
                PropertyGroups = new List<BSPEngine.PropertyGroup>()
                {
                     new BSPEngine.PropertyGroup()
                     {
                         Properties = new List<BSPEngine.PropertyEntry>(Menus.Select(m => m.ToPropertyEntry()))
                     }
                }
            };
        }

        public ArduinoBoard2(string id)
        {
            this.Id = id;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// value holds the key parts and label holds the text after '='. Every option is stored in
        /// Properties, and only the vid/pid and menu shapes get further handling.
        /// </summary>
        public void ParseOption(string[] value, string label, Dictionary<string, string> menuValues)
        {
            string key = string.Join(".", value.Skip(1).ToArray());
            Properties[key] = label;

            if (value.Length == 3)
            {
                // For example, "uno.vid.1=0x2341" gives index 1. The array is resized to length 2
                // and VID becomes "2341".
                if (value[1] == "vid" || value[1] == "pid")
                {
                    if (int.TryParse(value[2], out int index))
                    {
                        if (UsbIdentities == null || UsbIdentities.Length <= index)
                            Array.Resize(ref UsbIdentities, index + 1);

                        if (value[1] == "vid")
                            UsbIdentities[index].VID = PreprocessUSBId(label);
                        else
                            UsbIdentities[index].PID = PreprocessUSBId(label);
                    }
                }
            }

            // For example, "mega.menu.cpu.atmega2560=ATmega2560" adds the option "atmega2560",
            // labelled "ATmega2560", to menu "cpu". Longer keys under the same menu go only into
            // Properties.
            if (value.Length == 4 && value[1] == "menu")
            {
                BoardMenuDict.GetOrInsert(value[2], id =>
                {
                    var item = new BoardMenu(id, menuValues.GetOrDefault(id));
                    Menus.Add(item);
                    return item;
                }).Options.Add(new MenuOption(value[3], label));
            }
        }

        /// <summary>
        /// A null ID becomes "". Whitespace is trimmed and a leading lower-case "0x" is removed.
        /// </summary>
        string PreprocessUSBId(string id)
        {
            id = id?.Trim() ?? "";
            if (id.StartsWith("0x"))
                id = id.Substring(2);
            return id;
        }

        /// <summary>
        /// Each menu's value is set to the first option listed for it in boards.txt. A menu always
        /// has at least one option, because it is only created while an option is being added.
        /// </summary>
        public PropertyDictionary ToPropertyDictionary()
        {
            return new PropertyDictionary()
            {
                Entries = Menus.Select(m => new PropertyDictionary.KeyValue() { Key = m.Id, Value = m.Options.FirstOrDefault()?.InternalValue }).ToArray()
            };
        }

        public class MenuOption
        {
            public readonly string InternalValue;
            public readonly string Label;
            public MenuOption(string internalValue, string name)
            {
                this.InternalValue = internalValue;
                this.Label = name;
            }

            public override string ToString()
            {
                return Label ?? InternalValue;
            }
        }

        public class BoardMenu
        {
            public readonly string Id;
            public readonly string Name;

            public readonly List<MenuOption> Options = new List<MenuOption>();

            public BoardMenu(string id, string name)
            {
                this.Id = id;
                this.Name = name;
            }

            public override string ToString()
            {
                return Name ?? Id;
            }

            /// <summary>
            /// Maps the menu to an enumerated property: the menu ID is the unique ID, and each
            /// option becomes a suggestion.
            /// </summary>
            public PropertyEntry ToPropertyEntry()
            {
                return new PropertyEntry.Enumerated()
                {
                    Name = this.Name,
                    UniqueID = Id,
                    SuggestionList = Options.Select(o => new PropertyEntry.Enumerated.Suggestion() { InternalValue = o.InternalValue, UserFriendlyName = o.Label }).ToArray()
                };
            }
        }
    }
}
