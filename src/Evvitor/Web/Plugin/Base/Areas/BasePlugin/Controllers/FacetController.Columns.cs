/*
 * Builds the column definitions that an AngularJS ui-grid table uses to show one facet view.
 * GetColumns takes a FacetViewSelection, which supplies the view, the token and the data source,
 * plus an optional sort order. For each property of the data source it yields one dynamic object.
 * Each object starts with defaults taken from the view and the user's role. Fixed system keys and
 * then the attribute data type refine its type, cell and editor templates, edit, sort and filter
 * flags, width and dropdown options.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
	public partial class FacetController : Controller
	{
		/// <summary>
		/// The method is an iterator, so none of this body runs until the caller enumerates the
		/// result, and each new enumeration rebuilds every column from the current selection. When
		/// sorting is null or empty, the view's own OrderBy list applies.
		/// </summary>
		public IEnumerable<dynamic> GetColumns(FacetViewSelection selection, IEnumerable<OrderByAttribute> sorting = null)
		{
			// A null selection produces an empty sequence rather than an exception.
			if (selection == null) yield break;

			int index = 0;

			Func<bool, object> getSortValue = x => x ? Boolean.TrueString : Boolean.FalseString;

			// Maps each sorted attribute key to an object holding its ascending or descending
			// state and a fixed priority of 1. The key comparison ignores case, so the lookup
			// below matches regardless of casing. Two entries with the same attribute key make
			// ToDictionary throw.
			IDictionary<string, object> srt = (LinqUtility.IsNotEmpty(sorting) ? sorting : selection.FacetView.OrderBy).ToDictionary<OrderByAttribute, string, object>(x => x.AttributeType, x => new { Value = !x.Ascending ? OrderState.Desc : OrderState.Asc, Priority = 1 }, StringComparer.OrdinalIgnoreCase);

			int columnIndex = 0;

			foreach (var p in selection.FacetView.DataSource.GetProperties(selection.Token))
			{
				// The column is an ExpandoObject, so it carries only the members that are actually
				// assigned. Optional members such as sort, width, minWidth, type or cellTemplate
				// are absent from the serialized column unless some branch sets them.
				dynamic c = new ExpandoObject();

				c.name = p.GroupItem.Key;
				c.field = p.GroupItem.Key;

				// The header text is the group item's localized display name, resolved through the
				// context storage.
				string displayName = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(p.GroupItem, selection.Token.Context.Storage);

				// The counter advances only for views that show column indices. Columns therefore
				// read, for example, "Name [0]" and "Type [1]" in property order.
				if (selection.FacetView.ShowColumnIndizes)
					displayName = string.Format("{0} [{1}]", displayName, columnIndex++);

				c.displayName = displayName;

				// Restricted users never edit; later branches may only turn editing off.
				c.enableCellEdit = selection.Token.Role != Role.Viewer && !p.IsReadOnly;

				c.enablePinning = true;
				c.enableSorting = selection.FacetView.SortingEnabled;
				c.enableFiltering = selection.FacetView.FilteringEnabled;
				// These locals are true only when the data source cannot filter or sort on the
				// server. Several branches below copy them over the view-level flags set just
				// above.
				bool enableFiltering = !selection.FacetView.DataSource.IsServerSideFilteringSupported;
				bool enableSorting = !selection.FacetView.DataSource.IsServerSideSortingSupported;
				c.visible = true;

				// Only SimpleGroupItem carries a type-color flag; every other group item gets
				// false.
				c.showTypeColor = p.GroupItem as SimpleGroupItem != null ? (p.GroupItem as SimpleGroupItem).ShowTypeColor : false;

				// A column is pre-sorted only when its key appears in the sort map built at the
				// start.
				if (srt.ContainsKey(p.GroupItem.Key))
					c.sort = srt[p.GroupItem.Key];

				if (p.GroupItem.MinWidth > 0)
					c.minWidth = p.GroupItem.MinWidth;

				if (p.GroupItem.MaxWidth > 0)
					c.maxWidth = p.GroupItem.MaxWidth;

				// An explicit width wins. With only a range, the width is the midpoint using
				// integer division: min 100 and max 301 give 100 + 201/2 = 200. When min equals
				// max, resizing is turned off.
				if (p.GroupItem.Width > 0)
					c.width = p.GroupItem.Width;
				else if (p.GroupItem.MinWidth > 0 && p.GroupItem.MaxWidth > 0)
				{
					if (p.GroupItem.MinWidth == p.GroupItem.MaxWidth)
						c.enableColumnResizing = false;

					c.width = p.GroupItem.MinWidth + Math.Abs((p.GroupItem.MaxWidth - p.GroupItem.MinWidth) / 2);
				}
				else if (p.GroupItem.MinWidth > 0 || p.GroupItem.MaxWidth > 0)
					c.width = Math.Max(p.GroupItem.MinWidth, p.GroupItem.MaxWidth);

				// The type name, type group name and version columns are always read-only strings.
				// Their sort and filter flags follow the client-side capability computed above.
				if (CommonUtility.In(p.GroupItem.Key, "TypeName", "TypeGroupName", "Version"))
				{
					c.type = "string";
					c.enableCellEdit = false;
					c.enableFiltering = enableFiltering;
					c.enableSorting = enableSorting;
				}
				else if (p.GroupItem.Key == "ProfileImage")
				{
					// The profile image column renders through a directive instead of text, and it
					// can be neither edited, filtered nor sorted.
					c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents pz-grid-cell-image\"><div data-pz-profile-image=\"row == null || row.entity == null || row.entity[col.colDef.field]\"></div></div>";
					c.enableCellEdit = false;
					c.enableFiltering = false;
					c.enableSorting = false;
				}
				else if (p.GroupItem.Key.Equals("Type"))
				{
					c.type = "element";
					c.enableCellEdit = false;
					c.enableFiltering = enableFiltering;
					c.enableSorting = enableSorting;
					// Type cells hold an element object, so the template shows its DisplayName and
					// guards against a missing row or value.
					c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\">{{row == null || row.entity == null || row.entity[col.colDef.field] == null ? null : row.entity[col.colDef.field].DisplayName}}</div>";
				}
				else if (p.GroupItem.Key == "Name")
				{
					c.type = "string";
					c.enableCellEdit = false;
					c.enableFiltering = enableFiltering;
					c.enableSorting = enableSorting;
					c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\">{{row == null || row.entity == null || row.entity.Name == null ? null : row.entity.Name}}</div>";
				}
				else
				{
					// transpose is true when the property is an attribute, and attributeType is
					// filled only in that case.
					bool transpose = p.IsAttribute(selection.Token.Context, out IAttributeType attributeType);
					// A related context that is not an attribute is treated as LinkedEntity.
					// Anything else uses the attribute's data type, or Unknown when no attribute
					// type was found; Unknown ends in the default branch.
					var attributeDataType = transpose || !(p.GroupItem is RelatedContextBase) ? (attributeType != null ? attributeType.DataType : AttributeDataType.Unknown) : AttributeDataType.LinkedEntity;

					switch (attributeDataType)
					{
						case AttributeDataType.Boolean:
							c.type = "boolean";
							c.cellTemplate = "<input disabled type=\"checkbox\" ng-checked=\"grid.getCellValue(row, col) == true\" />";
							break;
						case AttributeDataType.Integer:
						case AttributeDataType.Float:
							c.type = "number";
							break;
						case AttributeDataType.Date:
							// The cell filter uses the current UI culture's short date pattern.
							// For en-US it becomes "date: 'M/d/yyyy'".
							c.cellFilter = string.Format("date: '{0}'", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern);
							break;
						case AttributeDataType.Time:
						case AttributeDataType.Timespan:
							c.enableFiltering = false;
							break;
						case AttributeDataType.Timestamp:
							c.type = "date";
							c.enableFiltering = false;
							// The .NET AM/PM specifier "tt" is replaced by "a", which is
							// AngularJS's date filter marker. For en-US the result is "date:
							// 'M/d/yyyy h:mm a'".
							c.cellFilter = string.Format("date: '{0} {1}'", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern.Replace("tt", "a"));

							break;
						case AttributeDataType.SingleLineText:
							c.type = "string";
							c.editableCellTemplate = "<form name=\"inputForm\"><textarea type=\"INPUT_TYPE\" class=\"ui-grid-editor-textarea\" ng-class=\"'colt' + col.uid\" ui-grid-editor ng-model=\"MODEL_COL_FIELD\"></textarea></form>";
							// When the data source yields a proxy, only its primary entity's
							// naming attribute counts. Without a proxy, the naming attribute of
							// every element type in the facet counts.
							var entity = selection.Token.FacetView.DataSource.GetProxy(selection)?.ElementType.GetPrimaryMappedEntityType(selection.Token.Context);
							IEnumerable<string> namingAttributeTypeNames = entity == null ? selection.Token.Facet.Type.OrderedElementTypes.Select(x => x.GetPrimaryMappedEntityType(selection.Token.Context).GetNamingAttributeTypeName()) : StorageUtility.YieldThis(entity.GetNamingAttributeTypeName());

							// Naming attribute columns are flagged. When the view navigates on
							// name click, the value is wrapped in a link that calls
							// onNameCellClick with the row entity.
							if (CommonUtility.In(p.GroupItem.Key, namingAttributeTypeNames))
							{
								c.isNamingAttribute = true;
								if (!selection.Token.FacetView.NavigateOnNameClick)
								{
									c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\">{{row.entity[col.colDef.field]}}</div>";
								}
								else
								{
									c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\"><a href=\"javascript:void(0)\" ng-click=\"grid.appScope.onNameCellClick(row.entity)\">{{row.entity[col.colDef.field]}}</a></div>";
								}
							}

							break;
						case AttributeDataType.MultiLineText:
						case AttributeDataType.LocalizedString:
							c.type = "string";
							break;
						case AttributeDataType.SelectionValue:
						case AttributeDataType.MultiSelectionValue:
							c.enableSorting = false;

							// The dropdown editor reads option labels from displayName and option
							// ids from value, which match the anonymous objects built below.
							c.editDropdownValueLabel = "displayName";
							c.editDropdownIdLabel = "value";

							var releaseCycleBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
							var releaseCycleBehaviourSetting = selection.Token.Context.Behaviours.ReleaseBehaviourSetting;

							var proxy = selection.FacetView.DataSource.GetProxy(selection);

							string releaseCycleStateAttributeTypeString = string.Empty;
							ReleaseCycleElementType releaseCycleElementType = null;
							// Without a proxy, the state attribute name stays empty, so the
							// release-cycle branch below applies only when a proxy and its
							// release-cycle element type exist.
							if (proxy != null)
							{
								releaseCycleElementType = releaseCycleBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);

								if (releaseCycleElementType != null)
									releaseCycleStateAttributeTypeString = releaseCycleElementType.StateAttribute;
							}

							// The release-cycle state column is never edited directly. Its
							// dropdown lists only the states reachable from the entity's current
							// state.
							if (p.GroupItem.Key == releaseCycleStateAttributeTypeString)
							{
								c.enableCellEdit = false;

								// These are the transition keys listed by release-cycle types
								// whose IsTransitionless flag equals 1.
								var transitionRefKeys = LinqUtility.ToHashSet(releaseCycleBehaviourSetting.TypesByTypeString.Where(x => x.Value.IsTransitionless == 1).SelectMany(x => x.Value.OrderedTransitions).Select(x => x.Key));
								// These are the source states of transitions whose target equals
								// their source.
								var states = LinqUtility.ToHashSet(releaseCycleBehaviourSetting.Transitions.Where(x => !string.IsNullOrWhiteSpace(x.Value.SourceState) && x.Value.TargetState == x.Value.SourceState).Select(x => x.Value.SourceState).Union(selection.Token.Context.Behaviours.ReleaseBehaviourSetting.Transitions.Where(x => !string.IsNullOrWhiteSpace(x.Value.SourceState) && x.Value.TargetState == x.Value.SourceState).Select(x => x.Value.SourceState)));

								c.editDropdownOptionsArray = attributeType.AllSelectableValues.Where(x =>
								{
									// The current state falls back to the element type's initial
									// state when it is blank. This lambda runs once per selectable
									// value each time the options are enumerated.
									var key = string.IsNullOrWhiteSpace(releaseCycleBehaviour.GetCurrentState(proxy.PrimaryEntity)) ? releaseCycleElementType.InitialState : releaseCycleBehaviour.GetCurrentState(proxy.PrimaryEntity);

									// If the current state is a transitionless type's transition
									// key, every value that belongs to the set of self-looping
									// source states is offered.
									if (transitionRefKeys.Contains(key))
									{
										return states.Contains(x.Key);
									}
									else if (states.Contains(key))
									{
										// For a self-looping current state, all values are offered
										// when the setting has a type entry under that key.
										// Otherwise only the target state of the transition stored
										// under that key is offered.
										if (releaseCycleBehaviourSetting.Types.GetValue(key) != null)
											return true;
										else
										{
											var transition = releaseCycleBehaviourSetting.Transitions[key];

											return transition.TargetState == x.Key;
										}
									}

									return false;
								}).Select(x => new
								{
									value = x.Key,
									displayName = x.Value.GetLocalizedDisplayName(selection.Token.Context.Storage)
								});
							}
							else
							{
								var values = attributeType.AllSelectableValues;

								// When the attribute defines no values of its own, the options are
								// collected from the same-named attribute on every filterable
								// element type. Duplicates are dropped by key, keeping the first.
								if (LinqUtility.IsEmpty(values))
								{
									values = selection.FacetView.DataSource.GetAllFilterableElementTypes(selection.Token).Select(x => x.GetPrimaryMappedEntityType(selection.Token.Context)).Select(x => new { EntityType = x, AttributeType = x.AttributeTypes.GetValue(p.GroupItem.Key) }).Where(x => x.AttributeType != null).SelectMany(x => x.AttributeType.AllSelectableValues).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value).AsReadOnly();
								}
								c.editDropdownOptionsArray = values.Select(x => new
								{
									value = x.Key,
									displayName = x.Value.GetLocalizedDisplayName(selection.Token.Context.Storage)
								});
							}

							// Multi-selection cells list each localized value and cannot be edited
							// in place. Single selections use ui-grid's dropdown editor and fall
							// back to the raw value when no localization is found.
							if (attributeDataType == AttributeDataType.MultiSelectionValue)
							{
								c.type = "multiselection";
								c.enableCellEdit = false;
								c.enableFiltering = enableFiltering;
								c.cellTemplate = @"<div tabindex='-1' class='ui-grid-cell-contents'>
                                                <span class='ui-grid-multiselect-item' ng-repeat='value in row.entity[col.colDef.field]'>{{col.colDef.getLocalizedValue(value)}}</span>
                                            </div>";
							}
							else
							{
								c.type = "selection";
								c.editableCellTemplate = "ui-grid/dropdownEditor";
								c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\">{{col.colDef.getLocalizedValue(row.entity[col.colDef.field]) || row.entity[col.colDef.field]}}</div>";
							}
							break;
						case AttributeDataType.CombinedValue:
							// A combined value shows its float part followed by the localized
							// selection part. The dropdown offers only the selection values.
							c.enableFiltering = enableFiltering;
							c.editDropdownValueLabel = "displayName";
							c.editDropdownIdLabel = "value";
							c.editDropdownOptionsArray = attributeType.AllSelectableValues.Select(x => new
							{
								value = x.Key,
								displayName = x.Value.GetLocalizedDisplayName(selection.Token.Context.Storage)
							});
							c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\">{{row.entity[col.colDef.field].FloatPart}}&nbsp;{{col.colDef.getLocalizedValue(row.entity[col.colDef.field].SelectionValuePart)}}</div>";
							break;
						case AttributeDataType.Binary:
							// Binary columns stay in the definition list but are hidden.
							c.visible = false;
							break;
						case AttributeDataType.Html:
							c.type = "string";
							// ng-bind-html renders the stored markup instead of escaped text, and
							// editing is off.
							c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\" ng-bind-html=\"row.entity[col.colDef.field]\"></div>";
							c.enableCellEdit = false;
							break;
						case AttributeDataType.LinksValue:
							c.type = "link";
							c.enableFiltering = enableFiltering;
							c.enableSorting = false;
							c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\"><span class=\"PZ-Grid-Cell-Link-Span\" ng-repeat=\"link in row.entity[col.colDef.field].Links\"><pz-grid-link link=\"link\"></pz-grid-link>{{ $last ? '' : '&#59;'}}&nbsp;</span></div>";
							break;
						case AttributeDataType.Password:
							// Passwords are never shown. A non-empty value displays eight
							// asterisks, and a null or empty value displays nothing.
							c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\">{{row == null || row.entity == null || row.entity[col.colDef.field] == null || row.entity[col.colDef.field] == '' ? null : '********'}}</div>";
							c.enableCellEdit = false;
							c.enableFiltering = false;
							c.enableSorting = false;
							break;
						case AttributeDataType.Email:
							c.type = "string";
							// Editing uses an email input whose ng-pattern rejects values that do
							// not look like an address.
							c.editableCellTemplate = "<div><form name=\"inputForm\"><input type=\"email\" ng-pattern=\"/^([a-zA-Z0-9_\\-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([a-zA-Z0-9\\-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})$/\" ng-class=\"'colt' + col.uid\" ui-grid-editor ng-model=\"MODEL_COL_FIELD\"/></form></div>";
							c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\">{{row.entity[col.colDef.field]}}</div>";
							break;
						case AttributeDataType.Related:
						case AttributeDataType.LinkedEntity:
							c.type = "related";
							c.enableFiltering = enableFiltering;
							c.enableSorting = false;
							// Attributes keep their edit flag; user, user group and participant
							// contexts that are not attributes are read-only in the grid.
							c.enableCellEdit = c.enableCellEdit && (transpose || !(p.GroupItem is UsersContext || p.GroupItem is UserGroupsContext || p.GroupItem is ParticipantsContext));

							FacetType filterChildFacetType = null;
							RelatedContextBase relatedContext = null;
							// selectableElementTypes is built as a JSON array of element-type
							// keys. Keys A and B give ["A","B"], and no match gives [].
							string selectableElementTypes = "[";
							if (p.GroupItem is RelatedContextBase rc)
							{
								relatedContext = rc;
								// A related context without filters yields an empty key list, so
								// no element type matches and the array stays empty.
								IEnumerable<string> relatedFilterTypes = relatedContext.OrderedRelatedFilters != null && relatedContext.OrderedRelatedFilters.Count > 0 ? relatedContext.OrderedRelatedFilters.Select(x => x.Key) : Enumerable.Empty<string>();

								// The facet of the first element type that maps one of the related
								// filter types holds the selectable element types.
								ElementType filterOrderedElementType = selection.Token.Context.RuleSet.OrderedElementTypes.FirstOrDefault(x => x.OrderedMappings.Any(m => relatedFilterTypes.Contains(m.EntityTypeString)));
								if (filterOrderedElementType != null)
									filterChildFacetType = filterOrderedElementType.FacetType;

								if (filterChildFacetType != null)
								{
									// An element type of the child facet is selectable when any of
									// its mappings uses one of the related filter types.
									foreach (var item in filterChildFacetType.ElementTypes)
									{
										bool found = false;

										foreach (var x in item.Value.OrderedMappings)
											if (relatedFilterTypes.Contains(x.EntityTypeString))
											{
												found = true;
												break;
											}

										if (found)
											selectableElementTypes += "\"" + item.Key + "\",";
									}
								}
							}
							// Trimming removes the comma after the last key before the closing
							// bracket is added.
							selectableElementTypes = selectableElementTypes.Trim(',');
							selectableElementTypes = selectableElementTypes + "]";

							// info is the enum name "Related", passed to the dialog as its view
							// type.
							string info = Enum.GetName(typeof(FacetViewType), FacetViewType.Related);
							string facetName = selection.Facet.Type.Name;
							string facetView = selection.FacetView.Key;

							// Available views exist only for related contexts. Otherwise null is
							// serialized, which yields the JSON literal null.
							var availableFacetViews = relatedContext != null ? RelatedContextBaseHelpers.GetAvailableViews(relatedContext, selection.Token, selection.FacetView.DataSource.GetProxy(selection)) : null;

							// The camel-case resolver makes the view objects' property names start
							// lowercase in the embedded JSON.
							var jsonSerializerSettings = new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver() };
							string serializedAvailableFacetViews = JsonConvert.SerializeObject(availableFacetViews, jsonSerializerSettings);
							// Only a Related facet view gets the in-place editor with the add
							// input, the picker dialog and the per-item remove buttons. Other
							// views get the read-only list below.
							if (selection.FacetView.Type == FacetViewType.Related)
							{
								// Items without children show their own ExtendedInfo; items with
								// children show one line per child instead.
								string container = "<div ng-repeat-start='relatedItem in row.entity[col.colDef.field].ItemsSource'></div><span ng-if='relatedItem.ChildAdaptersCount == 0' class='PZ-Details-LinkList-Text'>{{relatedItem.ExtendedInfo}}</span><li ng-repeat='childItem in relatedItem.ChildAdapters'><span class='PZ-Details-LinkList-Text'>{{childItem.ExtendedInfo}}</span></li><div ng-repeat-end=''></div>";
								c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\"><ul class='PZ-Details-LinkList PZ-Details-LinkList-Root'>" + container + "</ul></div>";
								// The dialog information is built by string concatenation into JSON
								// inside a single-quoted HTML attribute; the relation key and type keys
								// go in as they are, the display name as a JSON string whose quotes,
								// apostrophes and markup characters are escaped.
								c.editableCellTemplate = "<div tabindex=\"-1\" ui-grid-autofocus class='ui-grid-editor-related' pz-table-related facet-name=" + facetName + " facet-view-key=" + facetView + " data-pz-related-information='{ \"selectionKey\": \"{{row.entity.__Info.ShapeId}}\", \"relationName\":  \"" + p.GroupItem.Key + "\"  }' ><div ng-if='row.entity[col.colDef.field].CanAdd' ng-if='row.entity[col.colDef.field].IsEditable' class='PZ-Details-ContextElement-InputDialogContainer' style='position:relative; height: 24px !important; min-height: 24px;'><form name=\"inputForm\"><input type='text' placeholder='...' ng-class=\"'colt' + col.uid\" ng-keyup=\"onKeyup($event)\" ng-keydown=\"onKeydown($event)\" /><input class='PZ-Details-DialogButton PZ-Details-GeneralDialogButton' type='button' pz-dialog data-pz-dialog-information='{ \"facetType\": \"" + CommonUtility.TryGet(filterChildFacetType, x => x.Name, "") + "\", \"FacetViewType\": \"" + info + "\", \"availableViews\": " + serializedAvailableFacetViews + ", \"relationName\":  \"" + p.GroupItem.Key + "\", \"title\":  " + JsonConvert.SerializeObject((string)c.displayName, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + ", \"selectableTypes\": " + selectableElementTypes + " }' selection=\"selection\" on-ok=\"addDialogRelated\" />" + "</form>" + "</div>" + "<div class=\"ui-grid-cell-contents\">" + "<table class='PZ-Details-LinkList-Root' ng-if='row.entity[col.colDef.field].IsEditable'>" + "<tr ng-repeat-start='relatedItem in row.entity[col.colDef.field].ItemsSource'></tr>" + "<tr ng-if='relatedItem.ChildAdaptersCount == 0' ng-mouseover='isRemoveButtonVisible = true' ng-mouseleave='isRemoveButtonVisible = false'>" + "<td class=\"ui-grid-editor-related-text-cell\"><ul class=\"PZ-Details-LinkList\"><li class='PZ-Details-LinkList-Text'>{{relatedItem.ExtendedInfo}}</li></ul></td>" + "<td class=\"ui-grid-editor-related-delete-cell\"><button ng-if='row.entity[col.colDef.field].CanRemove' class='ui-grid-editor-related-delete' ng-click='removeRelatedItem(relatedItem.EntityOriginKey)' ng-class=\"{ 'ui-grid-editor-related-delete-cell-visible': isRemoveButtonVisible }\"></button></td>" + "</tr>" + "<tr ng-repeat='childItem in relatedItem.ChildAdapters' ng-mouseover='isRemoveButtonVisible = true' ng-mouseleave='isRemoveButtonVisible = false'>" + "<td class=\"ui-grid-editor-related-text-cell\"><ul class=\"PZ-Details-LinkList\"><li class='PZ-Details-LinkList-Text'>{{childItem.ExtendedInfo}}</li></ul></td>" + "<td class=\"ui-grid-editor-related-delete-cell\"><button ng-if='row.entity[col.colDef.field].CanRemove' class='ui-grid-editor-related-delete' ng-click='removeRelatedItem(childItem.EntityOriginKey)' ng-class=\"{ 'ui-grid-editor-related-delete-cell-visible': isRemoveButtonVisible }\"></button></td>" + "</tr>" + "<tr ng-repeat-end=''></tr>" + "</table>" + "<ul class='PZ-Details-LinkList PZ-Details-LinkList-Root' ng-if='!row.entity[col.colDef.field].IsEditable'>" + container + "</ul>" + "</div>" + "</div>";
							}
							else
							{
								// The read-only list joins items with commas. The :: one-time
								// binding on $first keeps separators from being re-evaluated.
								c.cellTemplate = "<div tabindex=\"-1\" class=\"ui-grid-cell-contents\"><ul class='PZ-Details-LinkList PZ-Details-LinkList-Root'><li ng-if='row.entity[col.colDef.field].ItemsSource.length > 0'><span ng-repeat='relatedItem in row.entity[col.colDef.field].ItemsSource' class='PZ-Details-LinkList-Text'>{{::$first ? '' : ', '}}{{relatedItem.ExtendedInfo}}</span></li></ul></div>";
							}
							break;
						case AttributeDataType.OrderedRelated:
							// Ordered related columns keep the defaults set before the switch.
							break;
						case AttributeDataType.CustomData:
							var customData = p.GroupItem as CustomData;
							// For custom data, the view service's GetService is called when the
							// group item is CustomData and has a view service; no column setting
							// is changed.
							customData?.ViewService?.GetService();

							break;
						default:
							// Unknown and other unlisted types get type "undefined", cannot be
							// sorted, and drop any configured sort.
							c.enableFiltering = enableFiltering;
							c.enableSorting = false;
							c.sort = null;
							c.type = "undefined";

							break;
					}

					// This runs after the switch, so it overrides every branch. With server-side
					// filtering, a potentially calculated attribute can be neither edited, sorted
					// nor filtered.
					if (!enableFiltering && attributeType != null)
					{
						if (attributeType.IsPotentiallyCalculated)
						{
							c.enableCellEdit = false;
							c.enableSorting = false;
							c.enableFiltering = false;
						}
					}
				}

				// Columns are yielded one at a time in the data source's property order.
				yield return c;
			}
		}
	}
}
