using System;
using System.Runtime.InteropServices;

internal enum LoadMode
{
    Disabled = 0,
    Enabled = 1,
}

/// <summary>
/// Flag values are distinct powers of two, so access kinds combine with bitwise OR; None means no
/// access kind is set.
/// </summary>
[Flags]
public enum TraceFlags2
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Trace = 8,
}

public enum ConnectionState3
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Failed = 3,
}

public enum ProgressStage
{
    NotStarted = 0,
    Running = 1,
    Finished = 2,
    Failed = 3,
    // Names the statement sets use for the stages of a file snapshot.
    InProgress = Running,
    Completed = Finished,
}

public enum ReceiveSource
{
    Stderr2 = 0,
    Stdout = 1,
}

public enum ConsoleStream
{
    Output = 0,
    Error = 1,
}

public enum ConnectionMode
{
    None = 0,
    Direct = 1,
    Remote = 2,
    /// <summary>The code browser session has no browser behind it.</summary>
    Disconnected = 3,
    /// <summary>The session is open, but the index it reads has moved to a newer generation.</summary>
    Outdated = 4,
    /// <summary>The session is open and current.</summary>
    Connected = 5,
}

/// <summary>
/// Required and Optional are separate bits, so a value may hold both or neither.
/// </summary>
[Flags]
public enum ComponentFlags
{
    None = 0,
    Required = 1,
    Optional = 2,
}

/// <summary>
/// Values are explicit and not contiguous, so a new member must not reuse or renumber an existing
/// value.
/// </summary>
[Guid("8b725451-bd8e-43fa-857b-34ada4b7d555")]
public enum RegisterId
{
    /// <summary>Makes the chosen sketch file the project's main sketch.</summary>
    SetAsMainSketch = 4201,
    /// <summary>Starts the project's provider (e.g. a build or session) while it is idle.</summary>
    Start = 4202,
    /// <summary>Reconfigures the running provider from scratch.</summary>
    Restart = 4203,
    /// <summary>Opens the board platform manager.</summary>
    ManagePlatforms = 4206,
    /// <summary>Cancels the configuration in progress.</summary>
    CancelConfiguration = 4207,
    /// <summary>Configures the project again.</summary>
    Reconfigure = 4208,
    /// <summary>Shows the build tool's output pane.</summary>
    OpenLog = 4209,
    /// <summary>The context menu of the project's status node.</summary>
    ProjectActionsMenu = 4210,
    Id4096 = 4096,
    Id4098 = 4098,
    Id4099 = 4099,
    Id4100 = 4100,
    Id4101 = 4101,
    Id4102 = 4102,
    Id4103 = 4103,
    Id4105 = 4105,
    Id4106 = 4106,
    Id4107 = 4107,
    Id4109 = 4109,
    Id4111 = 4111,
    Id4113 = 4113,
    Id4114 = 4114,
    Id4115 = 4115,
    Id4117 = 4117,
    Id4118 = 4118,
    Id4119 = 4119,
    Id4120 = 4120,
    Id4121 = 4121,
    Id4123 = 4123,
    Id4124 = 4124,
    Id4126 = 4126,
    Id4127 = 4127,
    Id4128 = 4128,
    Id4130 = 4130,
    Id4131 = 4131,
    Id4132 = 4132,
    Id4133 = 4133,
    Id4134 = 4134,
    Id4135 = 4135,
    Id4136 = 4136,
    Id4138 = 4138,
    Id4139 = 4139,
    Id4140 = 4140,
    Id4141 = 4141,
    Id4142 = 4142,
    Id4143 = 4143,
    Id4145 = 4145,
    Id4146 = 4146,
    Id4147 = 4147,
    Id4148 = 4148,
    Id4150 = 4150,
    Id4151 = 4151,
    Id4153 = 4153,
    Id4154 = 4154,
    Id4155 = 4155,
    Id4156 = 4156,
    Id4157 = 4157,
    Id4158 = 4158,
    Id4161 = 4161,
    Id4164 = 4164,
    Folder = 4166,
    Id4167 = 4167,
    Project2 = 4168,
    Id4169 = 4169,
    Id4170 = 4170,
    Id4171 = 4171,
    Id4172 = 4172,
    // Device commands of the embedded project nodes (ESP-IDF and Arduino).
    Program = 4173,
    ESPIDF_EditConfig = 4174,
    ESPIDF_OpenCMakeLists = 4175,
    ESPIDF_Menuconfig = 4176,
    ESPIDF_Monitor = 4177,
    EraseFlash = 4178,
    OpenDeviceTerminal = 4179,
    // Claimed by the ESP-IDF project without an action of its own.
    ESPIDF_Reserved = 4180,
    ProgramSpiffsImage = 4181,
    // The component group nodes of ESP-IDF projects: their menu and the command that clones the ESP32 Arduino core.
    ComponentGroup = 4182,
    AddArduinoCore = 4183,
    // The menu of the Arduino project's referenced-libraries node.
    Packages = 4184,
    // The commands and menu of the folder nodes that show a directory of the file system.
    Refresh = 4185,
    Subfolder = 4186,
    FolderImage = 4187,
}

public enum ErrorSeverity
{
    Warning = 0,
    Error = 1,
    Fatal = 2,
    Hint = 3,
    Message = 4,
}

/// <summary>
/// Code10 and Code10Alternate share the value 10, so converting 10 back to a name can yield either
/// one.
/// </summary>
public enum HttpStatusCode
{
    Code0 = 0,
    Code1 = 1,
    Code2 = 2,
    // ELF symbol kinds (STT_NOTYPE, STT_OBJECT, STT_FUNC, STT_SECTION) as symbol readers name them.
    None = 0,
    DataObject = 1,
    Function = 2,
    Section = 3,
    Code3 = 3,
    Code4 = 4,
    Code5 = 5,
    Code6 = 6,
    Code10 = 10,
    Code10Alternate = 10,
    Code12 = 12,
    Code13 = 13,
    Code15 = 15,
}

/// <summary>
/// Options combine as bits; None (zero) means a plain, non-recursive scan.
/// </summary>
[Flags]
public enum ScanOptions2
{
    None = 0,
    Recursive = 1,
    IncludeHidden = 2,
    FollowLinks = 4,
}

/// <summary>
/// Values follow an external numbering with gaps (no 1, 12 to 15 or 42 to 47), so members must keep
/// their exact numbers.
/// </summary>
[Guid("CA31EA20-48D0-11CF-8350-444553540000")]
[ComVisible(true)]
public enum SymbolKind
{
    Kind0 = 0,
    Kind2 = 2,
    Kind3 = 3,
    Kind4 = 4,
    Kind5 = 5,
    Kind6 = 6,
    Kind7 = 7,
    Kind8 = 8,
    Kind9 = 9,
    Kind10 = 10,
    Kind11 = 11,
    Kind16 = 16,
    Kind17 = 17,
    Kind18 = 18,
    Kind19 = 19,
    Kind20 = 20,
    Kind21 = 21,
    Kind22 = 22,
    Kind23 = 23,
    Kind24 = 24,
    Kind25 = 25,
    Kind26 = 26,
    Kind27 = 27,
    Kind28 = 28,
    Kind29 = 29,
    Kind30 = 30,
    Kind31 = 31,
    Kind32 = 32,
    Kind33 = 33,
    Kind34 = 34,
    Kind35 = 35,
    Kind36 = 36,
    Kind37 = 37,
    Kind38 = 38,
    Kind39 = 39,
    Kind40 = 40,
    Kind41 = 41,
    Kind48 = 48,
    // The named kinds the language service and the engine use (the engine picks them by name);
    // the engine's own numbers above stay as they are.
    None = Kind0,
    Class = 100,
    Struct = 101,
    Union = 102,
    Enum = 103,
    Typedef = 104,
    TypeAlias = 105,
    ClassTemplate = 106,
    StructTemplate = 107,
    Namespace = 108,
    BaseClass = 109,
    Builtin = 110,
    Lambda = 111,
    Function = 112,
    Method = 113,
    StaticMethod = 114,
    VirtualMethod = 115,
    OverrideMethod = 116,
    AbstractMethod = 117,
    Constructor = 118,
    Destructor = 119,
    Operator = 120,
    ConversionOperator = 121,
    FunctionTemplate = 122,
    Variable = 123,
    GlobalVariable = 124,
    LocalVariable = 125,
    StaticVariable = 126,
    StaticLocalVariable = 127,
    ThreadLocalVariable = 128,
    ExternVariable = 129,
    ReferenceVariable = 130,
    Constant = 131,
    Field = 132,
    MemberVariable = 133,
    StaticField = 134,
    BitField = 135,
    Parameter = 136,
    EnumValue = 137,
    TemplateTypeParameter = 138,
    TemplateParameter = 139,
    Macro = 140,
    RefactorCursor = 141,
    // Other names for the same kinds.
    UserType = Class,
    EnumName = Enum,
    EnumeratorValue = EnumValue,
    MemberOperator = Operator,
    StaticMemberVariable = StaticField,
    TemplateNonTypeParameter = TemplateParameter,
    PreprocessorMacro = Macro,
}
