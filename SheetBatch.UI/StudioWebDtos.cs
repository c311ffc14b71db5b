/*
 * Declares the data-contract shapes that carry studio state and commands under fixed serialized
 * member names. StudioStateDto is the aggregate snapshot: it nests lists of StudioItemDto and
 * StudioJobDto, a StudioAccessDto, and an ExportProfile from the core library. StudioWebMessage is
 * a flat command envelope in which cmd selects the action and the other fields are optional
 * arguments. The types hold no logic, so any rule about which fields matter for a given command
 * lives in the code that reads them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SheetBatch.Core;

namespace SheetBatch.UI;

/// <summary>
/// One row per model item; list and string members start non-null, so a freshly constructed item
/// can be read without null checks.
/// </summary>
[DataContract]
public sealed class StudioItemDto
{
    /// <summary>
    /// Numeric key that StudioWebMessage.selectedIds refers back to when items are picked.
    /// </summary>
    [DataMember(Name = "id")] public long id { get; set; }
    /// <summary>
    /// Defaults to "Sheet"; other kind strings are not enumerated here.
    /// </summary>
    [DataMember(Name = "kind")] public string kind { get; set; } = "Sheet";
    [DataMember(Name = "number")] public string number { get; set; } = "";
    [DataMember(Name = "name")] public string name { get; set; } = "";
    [DataMember(Name = "revision")] public string revision { get; set; } = "";
    [DataMember(Name = "viewType")] public string viewType { get; set; } = "";
    /// <summary>
    /// Starts as a fixed discipline string rather than empty, so an unassigned item still falls
    /// into a named group.
    /// </summary>
    [DataMember(Name = "discipline")] public string discipline { get; set; } = "Genel";
    [DataMember(Name = "size")] public string size { get; set; } = "";
    [DataMember(Name = "isOpen")] public bool isOpen { get; set; }
    [DataMember(Name = "isLinked")] public bool isLinked { get; set; }
    [DataMember(Name = "hasWarnings")] public bool hasWarnings { get; set; }
    [DataMember(Name = "warningSummary")] public string warningSummary { get; set; } = "";
    [DataMember(Name = "parameterValue")] public string parameterValue { get; set; } = "";
    [DataMember(Name = "selected")] public bool selected { get; set; }
    [DataMember(Name = "fileName")] public string fileName { get; set; } = "";
    /// <summary>
    /// Names of the sets this item belongs to; an item may appear in several sets or in none.
    /// </summary>
    [DataMember(Name = "sets")] public List<string> sets { get; set; } = new();
}

/// <summary>
/// One planned output; every member is free text with no validation in this type.
/// </summary>
[DataContract]
public sealed class StudioJobDto
{
    [DataMember(Name = "format")] public string format { get; set; } = "";
    [DataMember(Name = "subfolder")] public string subfolder { get; set; } = "";
    [DataMember(Name = "source")] public string source { get; set; } = "";
    [DataMember(Name = "description")] public string description { get; set; } = "";
    [DataMember(Name = "name")] public string name { get; set; } = "";
}

/// <summary>
/// License and account view; maxExports and daysRemaining are plain ints with no range enforced
/// here.
/// </summary>
[DataContract]
public sealed class StudioAccessDto
{
    [DataMember(Name = "authorized")] public bool authorized { get; set; }
    [DataMember(Name = "isTrial")] public bool isTrial { get; set; }
    [DataMember(Name = "maxExports")] public int maxExports { get; set; }
    [DataMember(Name = "daysRemaining")] public int daysRemaining { get; set; }
    [DataMember(Name = "identity")] public string identity { get; set; } = "";
    [DataMember(Name = "email")] public string email { get; set; } = "";
    [DataMember(Name = "projectId")] public string projectId { get; set; } = "YOUR_FIREBASE_PROJECT_ID";
    [DataMember(Name = "apiKey")] public string apiKey { get; set; } = "";
    [DataMember(Name = "plan")] public string plan { get; set; } = "Contoso Pro";
    [DataMember(Name = "expiresAt")] public string expiresAt { get; set; } = "2027-12-31";
    [DataMember(Name = "machineCode")] public string machineCode { get; set; } = "";
    [DataMember(Name = "key")] public string key { get; set; } = "";
}

/// <summary>
/// Full snapshot sent as one object; nested lists, access and profile are created empty on
/// construction.
/// </summary>
[DataContract]
public sealed class StudioStateDto
{
    /// <summary>
    /// Shares its serialized name with StudioWebMessage.step, so both sides use the same step
    /// value.
    /// </summary>
    [DataMember(Name = "step")] public int step { get; set; }
    [DataMember(Name = "modelName")] public string modelName { get; set; } = "";
    [DataMember(Name = "revitVersion")] public string revitVersion { get; set; } = "";
    [DataMember(Name = "isPreview")] public bool isPreview { get; set; }
    [DataMember(Name = "canOpenFolder")] public bool canOpenFolder { get; set; }
    [DataMember(Name = "engineStatus")] public string engineStatus { get; set; } = "";
    [DataMember(Name = "busy")] public bool busy { get; set; }
    /// <summary>
    /// progressCurrent and progressTotal are independent ints; nothing here keeps current at or
    /// below total.
    /// </summary>
    [DataMember(Name = "progressCurrent")] public int progressCurrent { get; set; }
    [DataMember(Name = "progressTotal")] public int progressTotal { get; set; }
    [DataMember(Name = "items")] public List<StudioItemDto> items { get; set; } = new();
    [DataMember(Name = "jobs")] public List<StudioJobDto> jobs { get; set; } = new();
    [DataMember(Name = "planSummary")] public string planSummary { get; set; } = "";
    [DataMember(Name = "statusText")] public string statusText { get; set; } = "";
    [DataMember(Name = "prewarmStatus")] public string prewarmStatus { get; set; } = "";
    [DataMember(Name = "availableParameters")] public List<string> availableParameters { get; set; } = new();
    [DataMember(Name = "dwgSetups")] public List<string> dwgSetups { get; set; } = new();
    [DataMember(Name = "dgnSetups")] public List<string> dgnSetups { get; set; } = new();
    [DataMember(Name = "allFormats")] public List<string> allFormats { get; set; } = new();
    /// <summary>
    /// Reuses the core ExportProfile type directly instead of a separate DTO, so its own contract
    /// decides how it serializes.
    /// </summary>
    [DataMember(Name = "profile")] public ExportProfile profile { get; set; } = new();
    [DataMember(Name = "access")] public StudioAccessDto access { get; set; } = new();
}

/// <summary>
/// Incoming command envelope; fields unused by a given cmd are simply absent.
/// </summary>
[DataContract]
public sealed class StudioWebMessage
{
    /// <summary>
    /// Never null after construction; an empty cmd is a valid value.
    /// </summary>
    [DataMember(Name = "cmd")] public string cmd { get; set; } = "";
    [DataMember(Name = "step")] public int step { get; set; }
    /// <summary>
    /// Nullable argument fields stay null when a message omits them, letting the reader tell a
    /// missing value from an empty one.
    /// </summary>
    [DataMember(Name = "parameter")] public string? parameter { get; set; }
    [DataMember(Name = "name")] public string? name { get; set; }
    [DataMember(Name = "code")] public string? code { get; set; }
    [DataMember(Name = "key")] public string? key { get; set; }
    [DataMember(Name = "email")] public string? email { get; set; }
    [DataMember(Name = "password")] public string? password { get; set; }
    [DataMember(Name = "apiKey")] public string? apiKey { get; set; }
    [DataMember(Name = "projectId")] public string? projectId { get; set; }
    /// <summary>
    /// Consent flags are non-nullable bools, so an omitted flag reads as false.
    /// </summary>
    [DataMember(Name = "kvkkConsent")] public bool kvkkConsent { get; set; }
    [DataMember(Name = "commercialConsent")] public bool commercialConsent { get; set; }
    [DataMember(Name = "message")] public string? message { get; set; }
    [DataMember(Name = "stackTrace")] public string? stackTrace { get; set; }
    /// <summary>
    /// Ids match StudioItemDto.id; null means the message sent no selection.
    /// </summary>
    [DataMember(Name = "selectedIds")] public List<long>? selectedIds { get; set; }
    /// <summary>
    /// Null when the command carries no profile; when present, it uses the same type as
    /// StudioStateDto.profile.
    /// </summary>
    [DataMember(Name = "profile")] public ExportProfile? profile { get; set; }
}
