using System;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines the available <see cref="IAttributeType"/> data types.
	/// </summary>
	public enum AttributeDataType
	{
		/// <summary>
		/// Represents an unknown <see cref="IAttributeType"/> data type.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Boolean.
		/// </summary>
		Boolean = 1,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is The integer.
		/// </summary>
		Integer = 2,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is The float.
		/// </summary>
		Float = 3,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Date.
		/// </summary>
		Date = 4,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Time.
		/// </summary>
		Time = 5,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A time span.
		/// </summary>
		Timespan = 6,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Timestamp.
		/// </summary>
		Timestamp = 7,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A multi line Text.
		/// </summary>
		MultiLineText = 8,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A single line Text.
		/// </summary>
		SingleLineText = 9,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A single selection.
		/// </summary>
		SelectionValue = 10,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A composition of multiple <see cref="AttributeDataType"/> data types.
		/// </summary>
		CombinedValue = 11,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A const name return.
		/// </summary>
		ConstNameReturn = 12,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A calculated attribute type (Obsolete).
		/// </summary>
		[Obsolete]
		Calculated = 13,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Html.
		/// </summary>
		Html = 14,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is internal.
		/// It contains a Name/Uri list.
		/// </summary>
		LinksValue = 15,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type for passwords.
		/// </summary>
		Password = 16,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A linked entity.
		/// </summary>
		LinkedEntity = 17,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Email.
		/// </summary>
		Email = 18,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Telephone number.
		/// </summary>
		PhoneNumber = 19,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Fax number.
		/// </summary>
		FaxNumber = 20,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Skype username.
		/// </summary>
		SkypeName = 21,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Sip name (e.g. for Business Skype).
		/// </summary>
		SipAddress = 22,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A color.
		/// </summary>
		Color = 23,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A masked text.
		/// </summary>
		MaskedText = 24,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A search query.
		/// </summary>
		SearchQuery = 25,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A multi selection.
		/// </summary>
		MultiSelectionValue = 26,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is The ordered related.
		/// </summary>
		OrderedRelated = 27,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A single selection whose values depend on the entity and its type.
		/// </summary>
		Select = 28,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A long text, shown as a block.
		/// </summary>
		LongText = 29,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Binary content.
		/// </summary>
		Binary = 30,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A file.
		/// </summary>
		File = 31,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is An image.
		/// </summary>
		Image = 32,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A value kept by the system.
		/// </summary>
		System = 33,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A text in the local language.
		/// </summary>
		LocalLanguageString = 34,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A range of timestamps.
		/// </summary>
		DateTimeRange = 35,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A table definition.
		/// </summary>
		TableDefinition = 36,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is Table data.
		/// </summary>
		TableData = 37,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is An aggregation definition.
		/// </summary>
		AggregationDefinition = 38,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A unit of measure.
		/// </summary>
		UnitOfMeasure = 39,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A collection of entities.
		/// </summary>
		EntityCollection = 40,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A collection of proxies.
		/// </summary>
		ProxyCollection = 41,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A list.
		/// </summary>
		List = 42,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A certificate.
		/// </summary>
		Certificate = 43,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A location.
		/// </summary>
		Location = 44,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A primary value.
		/// </summary>
		Primary = 45,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A chain of conditions joined by and.
		/// </summary>
		AndChain = 46,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is The effective rights.
		/// </summary>
		EffectiveRights = 47,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A plain value.
		/// </summary>
		Value = 48,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A localized text.
		/// </summary>
		LocalizedString = 49,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A collection of strings.
		/// </summary>
		StringCollection = 50,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is A globally unique identifier.
		/// </summary>
		Guid = 51,

		/// <summary>
		/// Marks the end of the data types above.
		/// </summary>
		_End = 52,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is related.
		/// </summary>
		Related = 10001,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> data type that is action.
		/// </summary>
		Action = 10002,

		/// <summary>
		/// The <see cref="AttributeDataType"/> of the dynamic attribute of the entity <see cref="CustomData"/> is stored in the <see cref="CustomData"/> instance.
		/// </summary>
		CustomData = 10003,
	}

	/// <summary>
	/// Members have implicit values 0, 1, 2 in declaration order, so inserting or reordering
	/// members renumbers every later one.
	/// </summary>
	public enum AttributeDisplayCreationMode
	{
		Default,
		Force,
		Override,
	}

	/// <summary>
	/// Defines the available directions.
	/// </summary>
	public enum Direction
	{
		/// <summary>
		/// Represents both ways.
		/// </summary>
		Both = 0,

		/// <summary>
		/// Represents the source end.
		/// </summary>
		Source = 1,

		/// <summary>
		/// Represents the target end.
		/// </summary>
		Target = 2,
	}

	/// <summary>
	/// Defines the flags to build <see cref="IAttributeType.DataType"/> evaluation for specific <see cref="IEntityType"/> details.
	/// </summary>
	[Flags]
	public enum KindType
	{
		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where optionally a value may be entered.
		/// </summary>
		Optional = 1,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where a value has to be entered.
		/// </summary>
		Mandatory = 1 << 2,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that is not to be rendered in Evvitor.Web.
		/// This is only possible with optional <see cref="IAttributeType"/>s.
		/// </summary>
		Hidden = 1 << 3,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that is a not editable value.
		/// </summary>
		Informative = 1 << 4,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that is a calculated external key object name. (Only applicable to <see cref="IAttributeType"/>s of
		/// the
		/// type <see cref="AttributeDataType.Related" />.)
		/// </summary>
		Key = 1 << 2 | 1 << 5,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that warns if they contain a certain default value.
		/// </summary>
		Warning = 1 << 4 | 1 << 6,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> composite name that is to be evaluated through validation.
		/// </summary>
		Name = 1 << 2 | 1 << 7 | 1 << 8,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that is of data type <see cref="AttributeDataType.Related" /> and refers to an external key
		/// object.
		/// </summary>
		ProxyName = 1 << 8,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> composite name that is to be evaluated through validation and of data type <see cref="AttributeDataType.Related" />.
		/// </summary>
		KeyName = 1 << 2 | 1 << 7 | 1 << 8 | 1 << 5,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where a value has to be entered and that is a not editable value.
		/// </summary>
		MandatoryCalculated = 1 << 2 | 1 << 4,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that is a not editable value and of data type <see cref="AttributeDataType.Related" />.
		/// </summary>
		InformativeName = 1 << 4 | 1 << 8,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that is a not editable value and is a calculated external key object name.
		/// </summary>
		InformativeKey = 1 << 2 | 1 << 4 | 1 << 5,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where optionally a value may be entered, but if change the attribute value in <see cref="IModelComponent"/>
		/// with different value will generate conflict.
		/// </summary>
		Overridable = 1 << 9,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where a value has to be entered, but if change the attribute value in <see cref="IModelComponent"/>
		/// with different value will generate conflict.
		/// </summary>
		OverridableMandatory = Mandatory | Overridable,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where optionally a value may be entered, but if change the attribute value in <see cref="IModelComponent"/>
		/// with different value will generate conflict.
		/// </summary>
		OverridableOptional = Optional | Overridable,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that is an overwritable text with possibility to translated.
		/// </summary>
		TextUpdate = 1 << 10,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that will generate an error if they contain a certain default value and updates after release version are disallowed.
		/// </summary>
		Error = 1 << 4 | 1 << 11,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that Evvitor.Web always shows in its configuration view, even when it could be edited inline.
		/// </summary>
		ForceConfigurationView = 1 << 12,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where a value has to be entered and that warns if it contains a certain default value.
		/// </summary>
		MandatoryWarning = Mandatory | Warning,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> where a value has to be entered and that generates an error if it contains a certain default value.
		/// </summary>
		MandatoryError = Mandatory | Error,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> whose value is secret and is not shown in the history.
		/// </summary>
		SecretAttributeInHistory = 1 << 13,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that holds a collection.
		/// </summary>
		Collection = 1 << 14,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that holds a collection kept by the system.
		/// </summary>
		MechanicCollection = 1 << 15,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> whose kind is provided by the entity type's attribute kind provider.
		/// </summary>
		Custom = 1 << 16,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that holds several values.
		/// </summary>
		MultiValue = 1 << 17,

		/// <summary>
		/// Represents an <see cref="IAttributeType"/> in an <see cref="IEntityType"/> that summarizes the count of entities.
		/// </summary>
		EntityCountSummary = 1 << 18,
	}

	/// <summary>
	/// Implicit values 0, 1, 2 follow declaration order; a new kind belongs at the end so the
	/// existing numbers stay the same.
	/// </summary>
	public enum LaneKind
	{
		BodyLane,
		HeaderLane,
		RelationLane,
	}

	/// <summary>
	/// Possible creation mode for graphic diagram - based on new <see cref="IItem"/> or <see cref="IDiagram"/> or existing <see cref="IEntity"/>.
	/// </summary>
	public enum ObjectCreationMode
	{
		/// <summary>
		/// New item or diagram object creation mode.
		/// </summary>
		NewItems,

		/// <summary>
		/// Existing entity object creation mode.
		/// </summary>
		ExistingItems,
	}

	/// <summary>
	/// Defines the available definitions for <see cref="IShapeType" />.
	/// </summary>
	[Flags]
	public enum ShapeRefType : ulong
	{
		/// <summary>
		/// Represents an unknown <see cref="IShapeType"/>.
		/// </summary>
		Unknown = 1 << 1,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a function.
		/// </summary>
		Function = 1 << 2,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a process.
		/// </summary>
		Process = 1 << 3,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a rule.
		/// </summary>
		Rule = 1 << 4,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a event.
		/// </summary>
		Event = 1 << 5,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a interface.
		/// </summary>
		Interface = 1 << 6,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a condition.
		/// </summary>
		Condition = 1 << 7,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a corona.
		/// </summary>
		Corona = 1 << 8,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a connection.
		/// </summary>
		Connection = 1 << 9,

		// Aggregated references

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a and rule.
		/// </summary>
		AndRule = Rule | 1ul << 17,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a or rule.
		/// </summary>
		OrRule = Rule | 1ul << 18,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a xor rule.
		/// </summary>
		XorRule = Rule | 1ul << 19,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a start event.
		/// </summary>
		StartEvent = Event | 1ul << 25,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a intermediate event.
		/// </summary>
		IntermediateEvent = Event | 1ul << 26,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a end event.
		/// </summary>
		EndEvent = Event | 1ul << 27,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a task interface.
		/// </summary>
		TaskInterface = Interface | 1ul << 32,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a overview process.
		/// </summary>
		OverviewProcess = Process | 1ul << 33,

		/// <summary>
		/// Same as <see cref="OverviewProcess"/> + <see cref="Interface"/>
		/// </summary>
		OverviewProcessInterface = OverviewProcess | Interface,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a representative <see cref="Corona"/> on a lane.
		/// </summary>
		LaneRelevantCorona = Corona | 1ul << 34,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that relates a <see cref="Connection"/> between <see cref="LaneRelevantCorona"/>s placed on different lanes.
		/// </summary>
		LaneRelevantCoronaConnection = Connection | 1ul << 35,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that stands for a connection coming into a lane from outside the diagram.
		/// </summary>
		VirtualConnectionIn = 1ul << 36,

		/// <summary>
		/// Represents an <see cref="IShapeType"/> that stands for a connection leaving a lane to outside the diagram.
		/// </summary>
		VirtualConnectionOut = 1ul << 37,
	}

	/// <summary>
	/// Defines the available deterministic types to generate a <see cref="SystemValue"/>.
	/// </summary>
	public enum SystemValueGeneratorType
	{
		/// <summary>
		/// Implicit values start at 0 for NewGuid, so NewShortenGuid is 4; reordering changes the
		/// number stored for every later generator.
		/// </summary>
		NewGuid,
		CurrentUser,
		CurrentDateTime,
		CurrentComputerName,
		NewShortenGuid
	}
}
