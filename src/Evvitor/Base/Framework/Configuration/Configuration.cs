using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// Decides whether a conversion runs before or after nested operations, or whether it depends on
  /// their results.
  /// </summary>
  public enum ConversionMode
  {
    RunBeforeNestedOperations,

    RunAfterNestedOperations,

    RequireNestedOperationResults,

    NoneNestedOperationResults,
  }

  public enum DisplayFormat
  {
    /// <summary>
    /// The most common display format. Shows the value as "TITLE: VALUE".
    /// </summary>
    TitleValue,

    /// <summary>
    /// Shows the value as "TITLE:" plus the image. This style is optimized for balloon tips and group boxes in diagrams.
    /// </summary>
    /// <remarks>
    /// <para>You have to use the <see cref="ISelectableFormat.ImageFileHandling" /> property to specify how to handle images.</para>
    /// </remarks>
    /// <seealso cref="ISelectableFormat.ImageFileHandling" />
    TitleImage,

    /// <summary>
    /// Shows only the value. This style is useful to create headlines in front of groups in balloon tips.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This entry is also named after its possibility to display lists of <see cref="ISelectableEditor.FilteringMode" /> and <see cref="ISelectableEditor.AutomationID" />s.
    /// </para>
    /// </remarks>
    /// <seealso cref="ISelectableEditor.FilteringMode" />
    /// <seealso cref="ISelectableEditor.AutomationID" />
    ValueOnly,

    /// <summary>
    /// Shows a list of buttons to be able to select exactly one value. A none-value-button is provided to choose no value at all. 
    /// The button labels may be longer than one line. If one button is the widest, the buttons have an equal with.
    /// This style can only be used with number, string or enumerated attributes. 
    /// Date values can't be offered by this style.
    /// </summary>
    SelectionButtonList = 3,

    /// <summary>
    /// Shows a list of buttons to be able to select exactly one value. A none-value-button is provided to choose no value at all. 
    /// The button labels may not be longer than one line. 
    /// The buttons are arranged in a single line and their width corresponds to the length of the descriptions. 
    /// This style can only be used with number, string or enumerated attributes. 
    /// Date values can't be offered by this style.
    /// </summary>
    HorizontalSelectionButtonList = 4,

    /// <summary>
    /// Shows the link value as a clickable link underneath the title. 
    /// This format can only be used with link attributes.
    /// </summary>
    LinkUrlOnly = 5,

    /// <summary>
    /// Shows the 2 fields for change of the user password.
    /// </summary>
    ChangePassword = 6,

    FullWidth = 7,

    Grid = 8,

    ImageLinkCollection = 9,

    CommaSeparatedList = 10
  }

  public interface IAttributeComparerPlugin
  {
    /// <summary>
    /// Returns whether the attribute matches the reference value; the comparison rule is the
    /// plugin's own.
    /// </summary>
    bool Check(IAttribute attribute, object referenceValue);
  }

  /// <summary>
  /// Diagram and Architect are 1 and 2 and All is 3, like flag values. The enum has no Flags
  /// attribute, though, so combine values only if the consuming code does.
  /// </summary>
  public enum ReadOnlyContext
  {
    None,

    Diagram = 1,

    Architect = 2,

    All = 3,

    /// <summary>
    /// The Element is not readonly for the current user, is not readonly for anybody else, even if the ElementType or AttributeType are readonly.
    /// </summary>
    NotCurrentUser = 4,

    /// <summary>
    /// The element or attribute is readonly for all users
    /// </summary>
    Never = 5,

    /// <summary>
    /// The element is read-only as a version of another.
    /// </summary>
    Version = 6,

    /// <summary>
    /// The element is read-only as a variant of another.
    /// </summary>
    Variant = 7,
  }

  /// <summary>
  /// Same values as ReadOnlyContext, so both enums can be converted by number.
  /// </summary>
  public enum ReadOnlyCollectionContext
  {
    None,

    Diagram = 1,

    Architect = 2,

    All = 3,

    /// <summary>
    /// The Element is not readonly for the current user, is not readonly for anybody else, even if the ElementType or AttributeType are readonly.
    /// </summary>
    NotCurrentUser = 4,

    /// <summary>
    /// The element or attribute is readonly for all users
    /// </summary>
    Never = 5,

    /// <summary>
    /// The element is read-only as a version of another.
    /// </summary>
    Version = 6,

    /// <summary>
    /// The element is read-only as a variant of another.
    /// </summary>
    Variant = 7,
  }

  /// <summary>
  /// Controls are passed as object so this contract does not depend on a UI library.
  /// </summary>
  public interface ISettingHandler
  {
    /// <summary>
    /// Registers the given <paramref name="valueChangedEventHandler" /> for the given <paramref name="control" />.
    /// </summary>
    /// <param name="control">
    /// The <see cref="Value" /> <see cref="System.Windows.Forms.Control" />.
    /// </param>
    /// <param name="valueChangedEventHandler">
    /// The <see cref="EventHandler" />.
    /// </param>
    void AddValueChangedEventHandler(object control, EventHandler valueChangedEventHandler);

    /// <summary>
    /// Creates an instance and cast it to the <paramref name="expectedBaseType" />.
    /// </summary>
    object CreateControl(Type expectedBaseType);

    /// <summary>
    /// Returns the value of the given <paramref name="control" /> in <see cref="string" /> representation.
    /// </summary>
    /// <param name="control">
    /// The <see cref="Value" /> <see cref="System.Windows.Forms.Control" />.
    /// </param>
    string GetValue(object control);

    /// <summary>
    /// Removes the registration of the given <paramref name="valueChangedEventHandler" /> for the given <paramref name="control" />.
    /// </summary>
    /// <param name="control">
    /// The <see cref="Value" /> <see cref="System.Windows.Forms.Control" />.
    /// </param>
    /// <param name="valueChangedEventHandler">
    /// The <see cref="EventHandler" />.
    /// </param>
    void RemoveValueChangedEventHandler(object control, EventHandler valueChangedEventHandler);

    /// <summary>
    /// Sets the <paramref name="value" /> of the given <paramref name="control" />.
    /// </summary>
    void SetValue(object control, string value);
  }

  public interface IEvvitorConfigurationTemplate
  {
    /// <summary>
    /// Gets the description.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Gets the file name.
    /// </summary>
    string Filename { get; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the title.
    /// </summary>
    string Title { get; }
  }

  /// <summary>
  /// Interface used by modeling dialog formats, to define color for the metatype.
  /// </summary>
  public interface ITypeColor
  {
    /// <summary>
    /// Gets the type hue of the type.
    /// </summary>
    string TypeColor { get; }
  }

  public interface IRequiredLicense
  {
    /// <summary>
    /// Expression string fo license identification
    /// </summary>
    string RequiredLicense { get; }
  }

  /// <summary>
  /// Quality of a localized text. EmptyByDefault marks text that is empty on purpose.
  /// </summary>
  public enum TextQuality
  {
    Unknown,

    AutoTranslated,

    Translated,

    Approved,

    EmptyByDefault
  }

  public enum TextFormat
  {
    Plain,
    Html
  }
}

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  public enum CloseOpenTasksMode
  {
    Approval,

    Rejection,

    AutoClose
  }

  /// <summary>
  /// DefaultValue(false) together with XmlAttribute means XmlSerializer leaves false values out of
  /// the output.
  /// </summary>
  public interface ICustomizableMembersContext
  {
    #region Properties

    /// <summary>
    /// Defines if the initial value of the group combobox should be copied from the parent object.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(false)]
    bool InitialValueFromParent { get; set; }

    /// <summary>
    /// When true, only a maintained user may remove entries.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(false)]
    bool OnlyMaintainedUserCanRemove { get; set; }

    #endregion
  }

  public interface IDynamicFacetRelatedContext
  {
    ReadOnlyDictionary<string, RelatedContextBase.DialogFacetViewRef> GetDialogFacetViews(IContext context, ProxyBase contextProxy = null);
  }

  /// <summary>
  /// Numbers are explicit with gaps, 10 to 16 and 90, so values stay fixed as members are added.
  /// </summary>
  public enum CultureVariant
  {
    Standard = 0,

    /// <summary>
    /// Value is used for directional output and depends on whether the localization should be disabled or not.
    /// </summary>
    Passive = 1,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.Description" /> should be output.
    /// </summary>
    Description = 10,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.Action" /> should be output.
    /// </summary>
    Action = 11,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.ToolTip" /> should be output.
    /// </summary>
    ToolTip = 12,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.AccessKey" /> should be output.
    /// </summary>
    AccessKey = 13,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.OverviewPage" /> should be output.
    /// </summary>
    OverviewPage = 14,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.Placeholder" /> should be output.
    /// </summary>
    Placeholder = 15,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.ShortKey" /> should be output.
    /// </summary>
    ShortKey = 16,
    /// <summary>
    /// Specifies that the wide label should be output.
    /// </summary>
    Wide = 17,
    /// <summary>
    /// Specifies that the wide summary label should be output.
    /// </summary>
    WideSummary = 18,

    /// <summary>
    /// Specifies that the <see cref="ILocalization.ApiName" /> should be output.
    /// </summary>
    ApiName = 90,
  }

  /// <summary>
  /// Whether an action runs before or after the operation it is attached to.
  /// </summary>
  public enum ExecutionMode
  {
    Before,

    After
  }

  /// <summary>
  /// All means every constraint must hold; Any means at least one.
  /// </summary>
  public enum ConstraintOperator
  {
    All,

    Any
  }

  public interface IEditorCanBeAlwaysEditable
  {
    /// <summary>
    /// Hints whether the editor can be alwyas editable
    /// </summary>
    bool IsAlwaysEditable { get; }
  }

  public interface IEditorCanBeDisabled
  {
    bool IsEditorDisabled { get; }
  }

  /// <summary>
  /// The Can methods return the origin key of the neighbour that would be swapped; call them before
  /// OnMoveUp or OnMoveDown.
  /// </summary>
  public interface IOrderedRelatedEntitiesContext
  {
    bool CanMoveDown(ProxyBase contextProxy, ProxyBase relatedProxy, out string relatedOriginKey);

    bool CanMoveUp(ProxyBase contextProxy, ProxyBase relatedProxy, out string relatedOriginKey);

    OperationResult OnMoveDown(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy);

    OperationResult OnMoveUp(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy);
  }

  /// <summary>
  /// Serves as the base for editor types in which we have a value representation which includes an image <see cref="HierarchicalGroupItem" />s
  /// and a association to a value type which matches images to descendant <see cref="GroupItem" />s.
  /// </summary>
  public interface IHierarchicalGroupItem
  {
    /// <summary>
    /// Hierarchical of values represented by items that have the <see cref="Key" />s as names.
    /// </summary>
    ReadOnlyDictionary<string, GroupItem> Items { get; }

    /// <summary>
    /// The key of the <see cref="IHierarchicalGroupItem" />.
    /// </summary>
    /// <remarks>
    /// Will be written as the element value.
    /// </remarks>
    string Key { get; }

    /// <summary>
    /// Returns the OrderedItems
    /// </summary>
    SyncableLinkedList<GroupItem> OrderedItems { get; }

    /// <summary>
    /// Unequivocal, single text key of the current <see cref="GroupItem" />.
    /// </summary>
    string TextKey { get; }
  }
}

namespace Evvitor.Base.Framework
{
  public enum ImageFileHandling
  {
    Default,

    /// <summary>
    /// Indicates that the image files are embedded into the exported file.
    /// </summary>
    Embedded,

    /// <summary>
    /// Indicates that the image files are linked relative to a root folder in a special imagecache folder.
    /// </summary>
    Imagecache,

    /// <summary>
    /// Indicates that the image files are linked relative to the root folder in a special imagecache folder relative to the application start to directory.
    /// </summary>
    ImagecacheRelativeToApp
  }

  public interface IToolTip
  {
    /// <summary>
    /// Retrieves tool tip.
    /// </summary>
    string GetToolTip(CultureInfo culture);
  }
}
