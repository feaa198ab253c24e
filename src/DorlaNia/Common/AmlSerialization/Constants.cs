/*
 * Declares only constants: element name strings, a bit-flag enum of model options and setting key
 * strings, with no behavior. Because the strings are const, their values are compiled into every
 * place that uses them, so a changed value takes effect only where code is rebuilt.
 */
using System;

namespace DorlaNia.Common.AmlSerialization
{
  /// <summary>
  ///   Zentrale Sammlung der Element und Attribut Bezeichnungen
  /// </summary>
  internal static class AmlElements
  {
    #region Element-Namen

    /// <summary>
    /// Each element constant's value matches its member name, apart from HeaderInfo below.
    /// </summary>
    internal const string AML = "AML";
    internal const string AttrDef = "AttrDef";
    internal const string AttrOcc = "AttrOcc";
    internal const string AttrValue = "AttrValue";
    internal const string Blob = "Blob";
    internal const string Brush = "Brush";
    internal const string CxnDef = "CxnDef";
    internal const string CxnOcc = "CxnOcc";
    internal const string Database = "Database";
    internal const string Delete = "Delete";
    internal const string ExtCxnDef = "ExtCxnDef";
    internal const string ExtCxnOcc = "ExtCxnOcc";
    internal const string FFTextDef = "FFTextDef";
    internal const string FFTextOcc = "FFTextOcc";
    internal const string FilterGUID = "FilterGUID";
    internal const string Flag = "Flag";
    internal const string FontNode = "FontNode";
    internal const string FontStyleSheet = "FontStyleSheet";
    internal const string GfxObj = "GfxObj";
    internal const string Group = "Group";
    internal const string GUID = "GUID";
    /// <summary>
    /// The value contains a hyphen, which a C# identifier cannot, so the member name drops it.
    /// </summary>
    internal const string HeaderInfo = "Header-Info";
    internal const string Lane = "Lane";
    internal const string Language = "Language";
    internal const string LanguageName = "LanguageName";
    internal const string LogFont = "LogFont";
    internal const string MasterGUID = "MasterGUID";
    internal const string Model = "Model";
    internal const string ObjDef = "ObjDef";
    internal const string ObjOcc = "ObjOcc";
    internal const string OLEDef = "OLEDef";
    internal const string OLEOcc = "OLEOcc";
    internal const string Pen = "Pen";
    internal const string Polygon = "Polygon";
    internal const string Position = "Position";
    internal const string Prefix = "Prefix";
    internal const string RoundedRectangle = "RoundedRectangle";
    internal const string Size = "Size";
    internal const string SymbolGUID = "SymbolGUID";
    internal const string TemplateGUID = "TemplateGUID";
    internal const string TypeGUID = "TypeGUID";
    internal const string Union = "Union";
    internal const string User = "User";
    internal const string UserGroup = "UserGroup";

    #endregion
  }

  /// <summary>
  ///   Modell bezogene Flag Werte
  /// </summary>
  [Flags]
  internal enum AmlModelFlags
  {
    /// <summary>
    /// Every member is a distinct power of two, so flags combine with bitwise OR. For example,
    /// UseGrid | PrintLandscape is 0x40 | 0x400 = 0x440. None (0) is the empty combination, and
    /// HasFlag(None) returns true for any value.
    /// </summary>
    None = 0,
    BlackWhite = 0x1,
    HSymbolOff = 0x2,
    TextOpaque = 0x4,
    LayoutOnOpen = 0x8,
    FillByLogo = 0x10,
    TemplateOnOpen = 0x20,
    UseGrid = 0x40,
    DiagonalOccs = 0x80,
    SpecialGridMode = 0x100,
    CxnLayoutOnOpen = 0x200,
    PrintLandscape = 0x400,
    /// <summary>
    /// This is the highest bit in use, so a further flag would need 0x1000 to avoid overlapping an
    /// existing one.
    /// </summary>
    EmblemSymbolHideSymbolColors = 0x800
  }

  /// <summary>
  ///   Zentrale Sammlung alle verwendeten Setting Bezeichnungen
  /// </summary>
  internal static class SettingNames
  {
    internal const string ConverterConfigFilePath = "ConverterConfigFilePath";
    internal const string ExportBehaviorExtendedFormatOption = "ExportBehaviorExtendedFormatOption";
    internal const string ExportBehaviorRecursiveOption = "ExportBehaviorRecursiveOption";
    internal const string ExportBehaviorSelection = "ExportBehaviorSelection";
    internal const string ExportFilePath = "ExportFilePath";
    internal const string ExportLanguageSelection = "ExportLanguageSelection";
    /// <summary>
    /// The member name pads the version to three digits (062), but the key string does not
    /// ("ExportVersion62Option"). Only the string value acts as the key, so renaming the member
    /// leaves the key unchanged.
    /// </summary>
    internal const string ExportVersion062Option = "ExportVersion62Option";
    internal const string ExportVersion070Option = "ExportVersion70Option";
    internal const string ExportVersion071Option = "ExportVersion71Option";
    internal const string ExportVersion072Option = "ExportVersion72Option";
    internal const string ExportVersion096Option = "ExportVersion96Option";
    internal const string ExportVersion097Option = "ExportVersion97Option";
    internal const string ExportVersion098Option = "ExportVersion98Option";
    /// <summary>
    /// With three digits, the name and the value agree here, unlike the shorter versions above.
    /// </summary>
    internal const string ExportVersion100Option = "ExportVersion100Option";
    internal const string ExportVersionSelection = "ExportVersionSelection";
    internal const string ImportFilePath = "ImportFilePath";
    /// <summary>
    /// This value matches its name, like the path and selection keys above it.
    /// </summary>
    internal const string Simulation = "Simulation";
  }
}
