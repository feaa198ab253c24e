/*
 * Defines the string constants that the XML serialization code in this namespace uses as names, so
 * every use of a name shares one spelling. Each constant is either a bare name, such as Shape or
 * Pen, or a prefix, an underscore and a suffix naming one member of that prefix. Short member
 * strings such as "type", "key", "name" and "color" repeat under many prefixes, so a value is
 * unique only together with the name it is used under. XML names are case-sensitive, so the
 * camelCase spelling of each value is part of the format.
 */
namespace Evvitor.Plugin.MemoryStorage.XmlSerialization  {
    /// <summary>
    /// Each value is a const, so it is copied into the code that uses it at compile time. Changing
    /// a value changes the name that is written. Where the name is also read back, XML that still
    /// holds the old spelling would no longer match.
    /// </summary>
    internal static class XmlNames  {

        /// <summary>
        /// Entries follow the ordinal order of the constant names, in which '_' sorts after capital
        /// letters. That is why the Attribute_* block comes after the whole AttributeDisplay block,
        /// and why Source_Key comes after SourceArrow.
        /// </summary>
        public const string  Attribute                         = "attribute";
	public const string  AttributeDisplay                  = "attributeDisplay";
	public const string  AttributeDisplay_Alignment        = "alignment";
	public const string  AttributeDisplay_DisplayFlags     = "displayFlags";
	public const string  AttributeDisplay_FontStyleKey     = "fontStyleKey";
	public const string  AttributeDisplay_Offset           = "offset";
	public const string  AttributeDisplay_OrderNum         = "orderNum";
	public const string  AttributeDisplay_Port             = "port";
	public const string  AttributeDisplay_Rotation         = "rotation";
	public const string  AttributeDisplay_Size             = "size";
	/// <summary>
	/// AttributeDisplay_Type, Attribute_Type, Brush_Type and several other *_Type constants all
	/// hold "type". The value alone does not tell which owner it belongs to.
	/// </summary>
	public const string  AttributeDisplay_Type             = "type";
	/// <summary>
	/// Attribute_Culture and CultureSpecificFont_Culture share the value "culture".
	/// </summary>
	public const string  Attribute_Culture                 = "culture";
	public const string  Attribute_DataType                = "dataType";
	public const string  Attribute_Type                    = "type";
	public const string  Attribute_Value                   = "value";
	public const string  Brush                             = "brush";
	public const string  Brush_Color                       = "color";
	public const string  Brush_Hatch                       = "hatch";
	public const string  Brush_Style                       = "style";
	public const string  Brush_Type                        = "type";
	/// <summary>
	/// ConsolidatedOriginKey_Source and ConsolidatedOriginKey_Target hold the same strings as the
	/// bare Source and Target constants further down. They differ only in the owner under which
	/// they are used.
	/// </summary>
	public const string  ConsolidatedOriginKey             = "consolidatedOriginKey";
	public const string  ConsolidatedOriginKey_Date        = "date";
	public const string  ConsolidatedOriginKey_Source      = "source";
	public const string  ConsolidatedOriginKey_Target      = "target";
	public const string  CultureSpecificFont               = "cultureSpecificFont";
	public const string  CultureSpecificFont_CharSet       = "charSet";
	public const string  CultureSpecificFont_ClipPrecision = "clipPrecision";
	public const string  CultureSpecificFont_Color         = "color";
	public const string  CultureSpecificFont_Culture       = "culture";
	public const string  CultureSpecificFont_Escapement    = "escapement";
	public const string  CultureSpecificFont_FaceName      = "faceName";
	public const string  CultureSpecificFont_Height        = "height";
	public const string  CultureSpecificFont_Italic        = "italic";
	public const string  CultureSpecificFont_Orientation   = "orientation";
	public const string  CultureSpecificFont_OutPrecision  = "outPrecision";
	public const string  CultureSpecificFont_PitchAndFamily= "pitchAndFamily";
	public const string  CultureSpecificFont_Quality       = "quality";
	public const string  CultureSpecificFont_StrikeOut     = "strikeOut";
	public const string  CultureSpecificFont_Underline     = "underline";
	public const string  CultureSpecificFont_Weight        = "weight";
	public const string  CultureSpecificFont_Width         = "width";
	/// <summary>
	/// Diagram_ParentKey, Folder_ParentKey and Item_ParentKey all hold "parentKey".
	/// </summary>
	public const string  Diagram                           = "diagram";
	public const string  Diagram_BackColor                 = "backColor";
	public const string  Diagram_CurvatureSize             = "curvatureSize";
	public const string  Diagram_DisplayFlags              = "displayFlags";
	public const string  Diagram_ParentKey                 = "parentKey";
	public const string  Diagram_Type                      = "type";
	/// <summary>
	/// Unlike most prefixes here, Entity has no bare constant of its own. The value of
	/// Entity_ReleaseVersionEntity ends in "Key" although its constant name does not, so tracing it
	/// through XML means searching by the value.
	/// </summary>
	public const string  Entity_EntityKey                  = "entityKey";
	public const string  Entity_OriginApp                  = "originApp";
	public const string  Entity_OriginKey                  = "originKey";
	public const string  Entity_ReleaseVersionEntity       = "releaseVersionEntityKey";
	public const string  File                              = "file";
	public const string  File_Extension                    = "extension";
	public const string  File_MimeType                     = "mimeType";
	public const string  File_Name                         = "name";
	public const string  File_Type                         = "type";
	public const string  Folder                            = "folder";
	public const string  Folder_ParentKey                  = "parentKey";
	public const string  FontStyle                         = "fontStyle";
	/// <summary>
	/// The Hierarchy* names after this line have no underscore, so they are standalone names rather
	/// than members grouped under Hierarchy. Hierarchies and Hierarchy differ only by the plural.
	/// </summary>
	public const string  Hierarchies                       = "hierarchies";
	public const string  Hierarchy                         = "hierarchy";
	public const string  HierarchyLevel                    = "hierarchyLevel";
	public const string  HierarchyName                     = "hierarchyName";
	public const string  HierarchyOriginKey                = "hierarchyOriginKey";
	public const string  HierarchyParentKey                = "hierarchyParentKey";
	public const string  Item                              = "item";
	public const string  Item_Kind                         = "kind";
	public const string  Item_ParentKey                    = "parentKey";
	public const string  Item_Type                         = "type";
	public const string  Lane                              = "lane";
	/// <summary>
	/// Lane_DiagramKey and Shape_DiagramKey share "diagramKey", and both owners also have their own
	/// "size" and "type" members.
	/// </summary>
	public const string  Lane_DiagramKey                   = "diagramKey";
	public const string  Lane_Orientation                  = "orientation";
	public const string  Lane_Position                     = "position";
	public const string  Lane_Size                         = "size";
	public const string  Lane_Type                         = "type";
	public const string  LinearGradient                    = "linearGradient";
	public const string  LinearGradient_Angle              = "angle";
	public const string  LinearGradient_EndingColor        = "endingColor";
	public const string  LinearGradient_Mode               = "mode";
	public const string  LinearGradient_StartingColor      = "startingColor";
	/// <summary>
	/// LinkedDiagram_Key, Source_Key, Target_Key and UserToUserGroup_Key all hold "key".
	/// </summary>
	public const string  LinkedDiagram                     = "linkedDiagram";
	public const string  LinkedDiagram_Key                 = "key";
	public const string  Pen                               = "pen";
	/// <summary>
	/// Pen_Color, Brush_Color and CultureSpecificFont_Color all hold "color". Pen_Style and
	/// Brush_Style likewise share "style".
	/// </summary>
	public const string  Pen_Color                         = "color";
	public const string  Pen_Style                         = "style";
	public const string  Pen_Width                         = "width";
	public const string  Shape                             = "shape";
	public const string  Shape_DiagramKey                  = "diagramKey";
	public const string  Shape_HasShadow                   = "hasShadow";
	public const string  Shape_IsActive                    = "isActive";
	public const string  Shape_IsVisible                   = "isVisible";
	public const string  Shape_ItemKey                     = "itemKey";
	public const string  Shape_Points                      = "points";
	public const string  Shape_Position                    = "position";
	public const string  Shape_Size                        = "size";
	public const string  Shape_Type                        = "type";
	public const string  Shape_ZIndex                      = "zIndex";
	public const string  Source                            = "source";
	public const string  SourceArrow                       = "sourceArrow";
	public const string  SourceArrow_Type                  = "type";
	public const string  Source_Key                        = "key";
	/// <summary>
	/// Storage has no member constants in this class.
	/// </summary>
	public const string  Storage                           = "storage";
	public const string  Target                            = "target";
	public const string  TargetArrow                       = "targetArrow";
	public const string  TargetArrow_Type                  = "type";
	public const string  Target_Key                        = "key";
	public const string  User                              = "user";
	public const string  UserGroup                         = "userGroup";
	public const string  UserGroup_Name                    = "name";
	public const string  UserGroup_Type                    = "type";
	/// <summary>
	/// UserToUserGroup holds "userGroup", the same value as UserGroup. The two constants cannot be
	/// told apart by the string alone, so only the place where each is used separates them.
	/// </summary>
	public const string  UserToUserGroup                   = "userGroup";
	public const string  UserToUserGroup_Key               = "key";
	public const string  User_IsPrivileged                 = "isPrivileged";
	public const string  User_Name                         = "name";
	/// <summary>
	/// This constant is only the name string; the class holds no password values.
	/// </summary>
	public const string  User_Password                     = "password";
	public const string  User_Type                         = "type";
    }
}
