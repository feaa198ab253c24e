/*
 * Imports one spreadsheet cell into an entity attribute and writes only when the cell text differs
 * from what export would have produced from the source entity. ImportEntityAttribute reads the
 * source value, re-exports it, reports conversion warnings and errors, and picks one of three
 * handlers by data type: combined value, selection value or any other. Each handler converts the
 * cell text, then either writes it to the current entity and sets processingResult to
 * ItemAttributesChanged, or queues a deletion in the configuration's
 * DeleteAttributePostProcessingMap. Per-row state is owned by the caller and passed in, while each
 * instance fixes one row index and one column.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
	internal partial class EntityAttributeImporter
	{
		/// <summary>
		/// Its source facet view property decides whether the cell is an attribute, and it is
		/// passed to every conversion of the cell text.
		/// </summary>
		readonly ColumnMetaData _columnMetaData;
		readonly ImportConfiguration _configuration;
		/// <summary>
		/// Every write and the one direct deletion go to this entity, while the comparison baseline
		/// is read from _sourceEntityProxy.
		/// </summary>
		readonly IEntity _currentEntity;
		/// <summary>
		/// Receives a trace level, the finished message and null format arguments.
		/// </summary>
		readonly Action<TraceEventType, string, object[]?> _log;
		/// <summary>
		/// Appears only in log and trouble messages.
		/// </summary>
		readonly int _rowIndex;
		readonly ProxyBase _sourceEntityProxy;
		/// <summary>
		/// Passed to the converter; its primary entity's OriginKey is the key under which deletions
		/// are queued.
		/// </summary>
		readonly ProxyBase _targetStorageEntityProxy;

		/// <summary>
		/// Captures one row and one column. The seen-key set, the combined-value stage and the
		/// processing result are not stored here, so the caller must carry them across the cells of
		/// a row.
		/// </summary>
		public EntityAttributeImporter(IEntity currentEntity, ProxyBase sourceEntityProxy, int rowIndex, ColumnMetaData columnMetaData, ProxyBase targetStorageEntityProxy, ImportConfiguration configuration, Action<TraceEventType, string, object[]?> log)
		{
			this._currentEntity = currentEntity;
			this._sourceEntityProxy = sourceEntityProxy;
			this._rowIndex = rowIndex;
			this._columnMetaData = columnMetaData;
			this._targetStorageEntityProxy = targetStorageEntityProxy;
			this._configuration = configuration;
			this._log = log;
		}

		/// <summary>
		/// this is our best try -- thus far there is no good way how to compare two DateTime or TimeSpan.
		/// </summary>
		static bool CheckDateTimeEquality(object? left, object? right)
		{
			if (left == null && right == null)
			{
				return true;
			}
			else if (left == null || right == null)
			{
				return false;
			}

			if (left is DateTime)
			{
				DateTime leftDateTime = (DateTime) left;

				if (right is DateTime)
				{
					DateTime rightDateTime = (DateTime) right;

					return
						(leftDateTime.Year == rightDateTime.Year) &&
						(leftDateTime.Month == rightDateTime.Month) &&
						(leftDateTime.Day == rightDateTime.Day) &&
						(leftDateTime.Hour == rightDateTime.Hour) &&
						(leftDateTime.Minute == rightDateTime.Minute) &&
						(leftDateTime.Second == rightDateTime.Second);
				}
			}

			// A DateTime on the left with a non-DateTime on the right falls through to here and,
			// not being a TimeSpan, ends at false.
			if (left is TimeSpan)
			{
				TimeSpan leftTimeSpan = (TimeSpan) left;

				if (right is TimeSpan)
				{
					TimeSpan rightTimeSpan = (TimeSpan) right;

					return
						(leftTimeSpan.Days == rightTimeSpan.Days) &&
						(leftTimeSpan.Hours == rightTimeSpan.Hours) &&
						(leftTimeSpan.Minutes == rightTimeSpan.Minutes) &&
						(leftTimeSpan.Seconds == rightTimeSpan.Seconds);
				}
			}

			return false;
		}

		/// <summary>
		/// Decides whether the cell still shows the exported value, so that no write is needed; a
		/// null on either side gives false. The checks run in order. Trimmed texts equal counts for
		/// any type. For Integer, untrimmed texts count as equal after CRLF becomes LF and tabs
		/// become spaces. For MultiLineText, texts count as equal after every whitespace run
		/// collapses to one space, so "a\r\n  b" matches "a b".
		/// </summary>
		static bool IsSemanticallyEquivalent(string currentValueText, IAttributeType currentAttributeType, object? exportedResultingDataValue)
		{
			if (exportedResultingDataValue != null && currentValueText != null && exportedResultingDataValue.ToString().Trim() == currentValueText.Trim())
			{
				return true;
			}

			if (exportedResultingDataValue != null && currentValueText != null && currentAttributeType.DataType == AttributeDataType.Integer && (exportedResultingDataValue.ToString().Replace("\r\n", "\n").Replace("\t", " ") == currentValueText.Replace("\r\n", "\n").Replace("\t", " ")))
			{
				return true;
			}

			if (exportedResultingDataValue != null && currentValueText != null && currentAttributeType.DataType == AttributeDataType.MultiLineText)
			{
				// \s also matches line breaks and tabs, so line-ending and indentation differences
				// disappear along with repeated spaces.
				Regex multipleSpacesRegex = new Regex(@"\s+");

				if (multipleSpacesRegex.Replace(exportedResultingDataValue.ToString(), " ") == multipleSpacesRegex.Replace(currentValueText, " "))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Call once per cell. attributeTypesAlreadySeenInRow should be a fresh set for each row.
		/// combinedValueProcessingResult should be Undefined before a combined attribute's first
		/// column, because that value selects the float stage. processingResult is only ever set to
		/// ItemAttributesChanged here and is never reset.
		/// </summary>
		internal void ImportEntityAttribute(string currentValueText, ref CombinedValueProcessingResult combinedValueProcessingResult, ref ItemProcessingResult processingResult, IList<string> troubleMessages, HashSet<string> attributeTypesAlreadySeenInRow)
		{
			IAttributeType? attributeType;
			// attributeType is dereferenced through NotNull below whether or not the property
			// turns out to be an attribute.
			bool isAttribute = this._columnMetaData.AdjustedSourceFacetViewProperty.NotNull().IsAttribute(this._configuration.SourceContext, out attributeType);
			CultureInfo localizedDisplayTextCulture = CultureInfo.GetCultureInfo(this._columnMetaData.Lcid);
			// 127 is the invariant culture's LCID, so invariant attributes are read, keyed and
			// queued under the invariant culture, while conversions and writes keep the column's
			// culture.
			int lcid = attributeType.NotNull().IsInvariantCulture ? 127 : this._columnMetaData.Lcid;
			object? sourceEntityValue = null;

			if (isAttribute)
			{
				// The key is the attribute name and culture id, for example "Weight#1031", or
				// "Weight#127" for an invariant attribute. A later column of the same row with the
				// same key is skipped before any conversion or logging.
				string attributeTypeAndLcidKey = string.Format("{0}#{1}", attributeType.NotNull().Name, lcid);

				if (attributeTypesAlreadySeenInRow.Contains(attributeTypeAndLcidKey))
				{
					// does not make sense to repeat this check
					return;
				}

				attributeTypesAlreadySeenInRow.Add(attributeTypeAndLcidKey);

				sourceEntityValue = this._sourceEntityProxy.GetAttributeValue(attributeType, CultureInfo.GetCultureInfo(lcid));
			}
			else
			{
				// Non-attribute properties are read through the property's getter with the source
				// context token, and a missing getter yields null.
				sourceEntityValue = this._columnMetaData.AdjustedSourceFacetViewProperty.NotNull().Getter?.Invoke(this._sourceEntityProxy, this._configuration.SourceContextToken);
			}

			// Reproduces what export wrote for the source value, giving both the original and the
			// resulting export value plus warning and error text. GetLinkedEntityDisplayName is
			// the callback that turns an origin key into a display name.
			XlsDataConverter.ConvertValueToXls(sourceEntityValue, attributeType.NotNull(), localizedDisplayTextCulture, this._configuration.SourceContext.NotNull().Storage, false, this.GetLinkedEntityDisplayName, this._sourceEntityProxy.PrimaryEntity, out object? exportedOriginalValue, out object? exportedResultingDataValue, out string warningMessage, out string errorMessage);

			// Re-export problems are reported with row, column and attribute name, but the cell is
			// still imported.
			if (!string.IsNullOrEmpty(warningMessage))
			{
				string message = string.Format("WARNING: Import file's row {0} column {1} affected attribute {2}: ", this._rowIndex, this._columnMetaData.ColumnIndex, attributeType.NotNull().Name) + warningMessage;

				this.LogWarning(message);
				troubleMessages.Add(message);
			}

			if (!string.IsNullOrEmpty(errorMessage))
			{
				string message = string.Format("ERROR: Import file's row {0} column {1} affected attribute {2}: ", this._rowIndex, this._columnMetaData.ColumnIndex, attributeType.NotNull().Name) + errorMessage;

				this.LogError(message);
				troubleMessages.Add(message);
			}

			bool treatAsCombinedValue = attributeType.NotNull().DataType == AttributeDataType.CombinedValue;
			bool treatAsSelection = attributeType.NotNull().DataType == AttributeDataType.SelectionValue;

			if (treatAsCombinedValue)
			{
				// The handler's last three parameters receive, in order, the raw source value, the
				// exported original value and the exported resulting value, so inside it
				// exportedOriginalValue is the raw source value.
				this.HandleCombinedValueParts(currentValueText, ref combinedValueProcessingResult, ref processingResult, troubleMessages, attributeType.NotNull(), localizedDisplayTextCulture, lcid, sourceEntityValue, exportedOriginalValue, exportedResultingDataValue);
			}
			else if (treatAsSelection)
			{
				// The handler's exportedOriginalValue parameter receives the raw source value
				// here, not an exported form.
				this.HandleSelectionValue(currentValueText, ref processingResult, troubleMessages, attributeType.NotNull(), localizedDisplayTextCulture, lcid, sourceEntityValue);
			}
			else
			{
				this.HandleOtherAttribute(currentValueText, ref combinedValueProcessingResult, ref processingResult, troubleMessages, attributeType.NotNull(), localizedDisplayTextCulture, sourceEntityValue, exportedOriginalValue);
			}
		}

		/// <summary>
		/// Loads the entity with this origin key from the storage of the configuration's
		/// ContextToken and returns its display name, or null when no entity is found.
		/// </summary>
		string? GetLinkedEntityDisplayName(string originKey)
		{
			IEntity? linkedEntity = (IEntity?) StorageUtility.LoadByOriginKey<IEntity>(this._configuration.ContextToken!.Context.Storage, originKey);
			return linkedEntity != null? StorageUtility.GetDisplayName(linkedEntity, null) : null;
		}

		/// <summary>
		/// Handles a combined value spread over a float cell followed by a unit cell of the same
		/// row, using combinedValueProcessingResult as the state between the two calls. In
		/// Undefined it treats the cell as the float part and leaves FloatPartDifferent or
		/// FloatPartEqual. In either of those states it treats the cell as the unit part and always
		/// resets the state to Undefined.
		/// </summary>
		void HandleCombinedValueParts(string? currentValueText, ref CombinedValueProcessingResult combinedValueProcessingResult, ref ItemProcessingResult processingResult, IList<string> troubleMessages, IAttributeType currentAttributeType, CultureInfo localizedDisplayTextCulture, int lcid, object? exportedOriginalValue, object? exportedResultingDataValue, object? exportedResultingUnitValue)
		{
			if (combinedValueProcessingResult == CombinedValueProcessingResult.Undefined)
			{
				// not yet seen in Unit columns

				if ((exportedResultingDataValue == null && !string.IsNullOrEmpty(currentValueText)) || (exportedResultingDataValue != null && exportedResultingDataValue.ToString() != currentValueText))
				{
					// Stays empty if the cell is empty or conversion yields null. A non-empty cell
					// with an empty prepared value then fails the float parse below, is warned
					// about and stores 0.
					string preparedValue = string.Empty;

					try
					{
						List<string> warnings = new List<string>();

						if (!string.IsNullOrEmpty(currentValueText))
						{
							XlsDataConverter.ConvertValueFromXls(currentValueText, currentAttributeType, localizedDisplayTextCulture, this._configuration.SourceContextToken, this._columnMetaData.AdjustedSourceFacetViewProperty.NotNull(), this._sourceEntityProxy, this._configuration.TargetContextToken, this._targetStorageEntityProxy, true, warnings, out object? dataValue);
							preparedValue = (dataValue != null) ? dataValue.ToString() ?? string.Empty : string.Empty;
						}

						foreach (string warning in warnings)
						{
							string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' prepared as '{3}'. {4} Continue anyway.", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, preparedValue, warning);

							this.LogWarning(message);
							troubleMessages.Add(message);
						}
					}
					catch (Exception ex) // eat exception, just return from this method
					{
						string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' cannot be converted to {3}:ValuePart. Don't know how to import. Continue anyway. (Cause: {4})", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, nameof(CombinedValue), ex.Message);

						this.LogWarning(message);
						troubleMessages.Add(message);

						// A failed conversion still counts as a differing float part, so the
						// following unit stage only resets the state and does not reach the
						// outright deletion.
						combinedValueProcessingResult = CombinedValueProcessingResult.FloatPartDifferent;
						return;
					}

					if (!string.IsNullOrEmpty(currentValueText) && exportedOriginalValue != null)
					{
						// The source text is split at ';': "3,5;kg" gives float text "3,5" and,
						// after "3,5;" is removed, selection part "kg". The float itself comes
						// from the cell, and only the selection part is kept from the source.
						string initialFloatPartAsString = exportedOriginalValue.ToString()!.Split(';').FirstOrDefault()!;
						string initialSelectionValuePart = exportedOriginalValue.ToString()!.Replace(initialFloatPartAsString + ";", "");

						CombinedValue combinedValue = new CombinedValue();

						// Commas become dots before an invariant parse, so "4,2" and "4.2" both
						// give 4.2. On failure TryParse leaves 0, which is still written after the
						// warning.
						if (!float.TryParse(preparedValue.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out float initialFloatPart))
						{
							string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' prepared as '{3}' can not be converted to float. Don't know how to import. Continue anyway.", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, preparedValue);

							this.LogWarning(message);
							troubleMessages.Add(message);
						}

						combinedValue.FloatPart = initialFloatPart;
						combinedValue.SelectionValuePart = initialSelectionValuePart;

						StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, combinedValue);

						processingResult = ItemProcessingResult.ItemAttributesChanged;
						combinedValueProcessingResult = CombinedValueProcessingResult.FloatPartDifferent;

						return;
					}
					else if (!string.IsNullOrEmpty(currentValueText))
					{
						// With no source value there is no selection part to keep, so the key of
						// the first selectable value of the attribute type is used.
						string? defaultSelectableValueKey = currentAttributeType?.AllSelectableValues.FirstOrDefault().Value?.Key;

						CombinedValue combinedValue = new CombinedValue();

						if (!float.TryParse(preparedValue.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out float initialFloatPart))
						{
							string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' prepared as '{3}' can not be converted to float. Don't know how to import. Continue anyway.", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, preparedValue);

							this.LogWarning(message);
							troubleMessages.Add(message);
						}

						combinedValue.FloatPart = initialFloatPart;
						combinedValue.SelectionValuePart = defaultSelectableValueKey;

						StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, combinedValue);

						processingResult = ItemProcessingResult.ItemAttributesChanged;
						combinedValueProcessingResult = CombinedValueProcessingResult.FloatPartDifferent;

						return;
					}
					else if (exportedOriginalValue != null)
					{
						// A cleared float cell over a source value queues the attribute for
						// deletion under the target's origin key and culture lcid. In the meantime
						// the stored combined value, or a new one with float 0, is written back
						// with its selection part cleared.
						DictionaryUtility.TryAdd(this._configuration.DeleteAttributePostProcessingMap, this._targetStorageEntityProxy.PrimaryEntity.OriginKey, new DeleteAttributePostProcessing(this._targetStorageEntityProxy));

						this._configuration.DeleteAttributePostProcessingMap[this._targetStorageEntityProxy.PrimaryEntity.OriginKey].DeleteAttributeMetaData.Add(new Tuple<string, CultureInfo>(currentAttributeType.Name, CultureInfo.GetCultureInfo(lcid)));

						CombinedValue combinedValue = StorageUtility.GetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture) as CombinedValue;

						if (combinedValue == null)
						{
							combinedValue = new CombinedValue() { FloatPart = 0.0f };
						}

						combinedValue.SelectionValuePart = null;

						StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, combinedValue);

						processingResult = ItemProcessingResult.ItemAttributesChanged;
						combinedValueProcessingResult = CombinedValueProcessingResult.FloatPartDifferent;

						return;
					}
					else
					{
						// Empty cell and no source value: nothing to import, so the float part
						// counts as equal.
						combinedValueProcessingResult = CombinedValueProcessingResult.FloatPartEqual;
						return;
					}
				}
				else
				{
					combinedValueProcessingResult = CombinedValueProcessingResult.FloatPartEqual;
					return;
				}
			}

			// last time seen in Float column

			if ((exportedResultingUnitValue == null && !string.IsNullOrEmpty(currentValueText)) || (exportedResultingUnitValue != null && exportedResultingUnitValue.ToString() != currentValueText))
			{
				string? preparedValue = null;

				try
				{
					List<string> warnings = new List<string>();

					if (!string.IsNullOrEmpty(currentValueText))
					{
						// Converted with the flag cleared, unlike the float stage, and the text of
						// the result becomes the selection part.
						XlsDataConverter.ConvertValueFromXls(currentValueText, currentAttributeType, localizedDisplayTextCulture, this._configuration.SourceContextToken, this._columnMetaData.AdjustedSourceFacetViewProperty.NotNull(), this._sourceEntityProxy, this._configuration.TargetContextToken, this._targetStorageEntityProxy, false, warnings, out object? dataValue);
						preparedValue = (dataValue != null) ? dataValue.ToString() : null;
					}

					foreach (string warning in warnings)
					{
						string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' prepared as '{3}'. {4} Continue anyway.", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, preparedValue, warning);

						this.LogWarning(message);
						troubleMessages.Add(message);
					}
				}
				catch (Exception ex) // eat exception, just return from this method
				{
					string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' can not be converted to {3}:UnitPart. Don't know how to import. Continue anyway. (Cause: {4})", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, nameof(CombinedValue), ex.Message);

					this.LogWarning(message);
					troubleMessages.Add(message);

					// On failure the state returns to Undefined so the next combined attribute
					// starts at its float stage; anything written by the float stage stays.
					combinedValueProcessingResult = CombinedValueProcessingResult.Undefined;
					return;
				}

				if (!string.IsNullOrEmpty(currentValueText) && exportedOriginalValue != null)
				{
					// Here the float part is parsed from the source value's first ';' segment, not
					// from the float cell; for example, source "3,5;kg" gives 3.5, paired with the
					// prepared unit text.
					string initialFloatPartAsString = (exportedOriginalValue.ToString().Split(';').FirstOrDefault()) ?? string.Empty;

					CombinedValue combinedValue = new CombinedValue();

					if (!float.TryParse(initialFloatPartAsString.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out float initialFloatPart))
					{
						string message = string.Format("WARNING: Import file's row {0} column {1} with initial value '{2}' prepared as '{3}' can not be converted to float. Don't know how to import. Continue anyway.", this._rowIndex, this._columnMetaData.ColumnIndex, exportedOriginalValue, initialFloatPartAsString);

						this.LogWarning(message);
						troubleMessages.Add(message);
					}

					combinedValue.FloatPart = initialFloatPart;
					combinedValue.SelectionValuePart = preparedValue;

					StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, combinedValue);

					processingResult = ItemProcessingResult.ItemAttributesChanged;
				}
				else if (!string.IsNullOrEmpty(currentValueText))
				{
					// With no source value, the combined value already on the entity, possibly
					// just written by the float stage, keeps its float part and only the selection
					// part changes.
					CombinedValue combinedValue = StorageUtility.GetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture) as CombinedValue;

					if (combinedValue == null)
					{
						combinedValue = new CombinedValue() { FloatPart = 0.0f };
					}

					combinedValue.SelectionValuePart = preparedValue;

					StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, combinedValue);

					processingResult = ItemProcessingResult.ItemAttributesChanged;
				}
				else if (exportedOriginalValue != null)
				{
					CombinedValue combinedValue = StorageUtility.GetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture) as CombinedValue;
					if (combinedValue == null)
					{
						combinedValue = new CombinedValue() { FloatPart = 0.0f };
					}

					combinedValue.SelectionValuePart = null;

					StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, combinedValue);

					processingResult = ItemProcessingResult.ItemAttributesChanged;
				}

				// Every path through the unit stage ends in Undefined, so the state never carries
				// past one attribute.
				combinedValueProcessingResult = CombinedValueProcessingResult.Undefined;

				return;
			}
			else
			{
				// Unit unchanged but float changed: the float stage has already written the value,
				// so only the state is reset.
				if (combinedValueProcessingResult == CombinedValueProcessingResult.FloatPartDifferent)
				{
					combinedValueProcessingResult = CombinedValueProcessingResult.Undefined;
					return;
				}
				else
				{
					// Neither part changed, and the attribute is deleted outright.
					StorageUtility.DeleteAttribute(this._currentEntity, this._currentEntity.Storage, currentAttributeType.Name, localizedDisplayTextCulture);

					combinedValueProcessingResult = CombinedValueProcessingResult.Undefined;
					return;
				}
			}
		}

		/// <summary>
		/// Converts the cell to a selection value and compares texts with exportedOriginalValue,
		/// which the caller fills with the raw source value. Changed or new text is written. A
		/// cleared cell over a non-empty source value is queued for deletion and written as empty.
		/// A failed conversion, or an empty cell with no source, changes nothing.
		/// </summary>
		void HandleSelectionValue(string? currentValueText, ref ItemProcessingResult processingResult, IList<string> troubleMessages, IAttributeType currentAttributeType, CultureInfo localizedDisplayTextCulture, int lcid, object? exportedOriginalValue)
		{
			object? newValue = null;
			string? preparedValue = null;

			try
			{
				List<string> warnings = new List<string>();

				if (!string.IsNullOrEmpty(currentValueText))
				{
					XlsDataConverter.ConvertValueFromXls(currentValueText, currentAttributeType, localizedDisplayTextCulture, this._configuration.SourceContextToken, this._columnMetaData.AdjustedSourceFacetViewProperty.NotNull(), this._sourceEntityProxy, this._configuration.TargetContextToken, this._targetStorageEntityProxy, true, warnings, out newValue);
					preparedValue = (newValue != null)? newValue.ToString() : null;
				}

				foreach (string warning in warnings)
				{
					string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' prepared as '{3}'. {4} Continue anyway.", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, preparedValue, warning);

					this.LogWarning(message);
					troubleMessages.Add(message);
				}
			}
			catch (Exception ex) // eat exception, just return from this method
			{
				string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' can not be converted to {3}. Don't know how to import. Continue anyway. (Cause: {4})", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, "SelectionValue", ex.Message);

				this.LogWarning(message);
				troubleMessages.Add(message);

				return;
			}

			// string.Equals is ordinal and case-sensitive, so "Red" against "red" counts as a
			// change and is written.
			if (!string.IsNullOrEmpty(preparedValue) && exportedOriginalValue != null && !string.IsNullOrEmpty(exportedOriginalValue.ToString()))
			{
				if (!preparedValue.Equals(exportedOriginalValue.ToString()))
				{
					StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, newValue);
					processingResult = ItemProcessingResult.ItemAttributesChanged;
				}

				return;
			}

			if (!string.IsNullOrEmpty(preparedValue))
			{
				StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, newValue);
				processingResult = ItemProcessingResult.ItemAttributesChanged;

				return;
			}

			if (exportedOriginalValue != null && !string.IsNullOrEmpty(exportedOriginalValue.ToString()))
			{
				// mark for post processing
				if (!this._configuration.DeleteAttributePostProcessingMap.ContainsKey(this._targetStorageEntityProxy.PrimaryEntity.OriginKey))
				{
					this._configuration.DeleteAttributePostProcessingMap.Add(this._targetStorageEntityProxy.PrimaryEntity.OriginKey, new DeleteAttributePostProcessing(this._targetStorageEntityProxy));
				}

				this._configuration.DeleteAttributePostProcessingMap[this._targetStorageEntityProxy.PrimaryEntity.OriginKey].DeleteAttributeMetaData.Add(new Tuple<string, CultureInfo>(currentAttributeType.Name, CultureInfo.GetCultureInfo(lcid)));

				// newValue is null or has empty text here, so the attribute is set to an empty
				// value while its deletion stays queued.
				StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, newValue ?? string.Empty);
				processingResult = ItemProcessingResult.ItemAttributesChanged;

				return;
			}

			// nothing here to report
			return;
		}

		/// <summary>
		/// Any data type other than combined and selection values. A cell that still shows the exported
		/// value (up to the whitespace the data type allows, or the same date and time to the second)
		/// changes nothing; a changed cell is converted and written; a cleared cell queues the
		/// attribute's deletion.
		/// </summary>
		void HandleOtherAttribute(string? currentValueText, ref CombinedValueProcessingResult combinedValueProcessingResult, ref ItemProcessingResult processingResult, IList<string> troubleMessages, IAttributeType currentAttributeType, CultureInfo localizedDisplayTextCulture, object? sourceEntityValue, object? exportedOriginalValue)
		{
			// Equivalence is checked against exportedOriginalValue, the exported text, while the
			// later equality check uses sourceEntityValue, the raw value. An empty cell with an
			// empty export also counts as unchanged.
			if (IsSemanticallyEquivalent(currentValueText, currentAttributeType, exportedOriginalValue) || (string.IsNullOrEmpty(currentValueText) && string.IsNullOrEmpty(exportedOriginalValue?.ToString())))
			{
				return;
			}

			object? newValue = null;

			try
			{
				List<string> warnings = new List<string>();

				if (!string.IsNullOrEmpty(currentValueText))
				{
					// An empty cell skips conversion, leaving newValue null, which leads to the
					// deletion branch below.
					XlsDataConverter.ConvertValueFromXls(currentValueText, currentAttributeType, localizedDisplayTextCulture, this._configuration.SourceContextToken, this._columnMetaData.AdjustedSourceFacetViewProperty.NotNull(), this._sourceEntityProxy, this._configuration.TargetContextToken, this._targetStorageEntityProxy, true, warnings, out newValue);
				}

				foreach (string warning in warnings)
				{
					string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' prepared as '{3}'. {4} Continue anyway.", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, newValue, warning);

					this.LogWarning(message);
					troubleMessages.Add(message);
				}
			}
			catch (Exception ex) // eat exception, just return from this method
			{
				// The message names the attribute's data type as the conversion target; no state
				// changes and processingResult keeps its value.
				string message = string.Format("WARNING: Import file's row {0} column {1} value '{2}' can not be converted to {3}. Don't know how to import. Continue anyway. (Cause: {4})", this._rowIndex, this._columnMetaData.ColumnIndex, currentValueText, currentAttributeType.DataType, ex.Message);

				this.LogWarning(message);
				troubleMessages.Add(message);

				return;
			}

			// A value whose text is empty is treated like no value and falls through to the
			// deletion branch.
			if (newValue != null && !string.IsNullOrEmpty(newValue.ToString()))
			{
				// Avoids writing when conversion lands on the stored value. Dates and times that
				// match to the second count as equal, so a cell showing 10:15:30 matches a stored
				// 10:15:30.250.
				if (Equals(newValue, sourceEntityValue) || ((newValue is DateTime || newValue is TimeSpan) && CheckDateTimeEquality(newValue, sourceEntityValue)))
				{
					return;
				}

				StorageUtility.SetAttributeValue(this._currentEntity, currentAttributeType.Name, localizedDisplayTextCulture, newValue);
				processingResult = ItemProcessingResult.ItemAttributesChanged;

				return;
			}

			// Cleared cell over an existing value: the deletion is only queued, nothing is written
			// now, yet the item is still marked as changed. A cleared cell with a null source
			// value changes nothing.
			if (sourceEntityValue != null)
			{
				// mark for post processing
				DictionaryUtility.TryAdd(this._configuration.DeleteAttributePostProcessingMap, this._targetStorageEntityProxy.PrimaryEntity.OriginKey, new DeleteAttributePostProcessing(this._targetStorageEntityProxy));

				// Invariant attributes are queued under CultureInfo.InvariantCulture, which
				// matches the LCID-127 culture the other handlers use.
				this._configuration.DeleteAttributePostProcessingMap[this._targetStorageEntityProxy.PrimaryEntity.OriginKey].DeleteAttributeMetaData.Add(new Tuple<string, CultureInfo>(currentAttributeType.Name, currentAttributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : localizedDisplayTextCulture));

				processingResult = ItemProcessingResult.ItemAttributesChanged;
			}
		}

		/// <summary>
		/// Both log helpers pass the finished message with no format arguments; the same text is
		/// also added to troubleMessages by the callers.
		/// </summary>
		void LogError(string troubleMessage)
		{
			this._log(TraceEventType.Error, troubleMessage, null);
		}

		void LogWarning(string troubleMessage)
		{
			this._log(TraceEventType.Warning, troubleMessage, null);
		}
	}
}
