using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Plugin.Document.Properties;
using Evvitor.Plugin.Document.Utilities;
using ProxyBase = Evvitor.Base.Framework.BusinessObjects.ProxyBase;

namespace Evvitor.Plugin.Document.Scapi
{
	/// <summary>
	/// Interpreter for SCAPI statements.
	/// </summary>
	public sealed partial class Interpreter
	{
		/// <summary>
		/// Get the collection of child elements (of all proxies in the facet view specified in the parameters) as two dimensional matrix. (Plugin-Document specific).
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter 0: entity.
		/// Parameter 1: facetName [optional, default 'Processes']
		/// Parameter 2: facetViewName [optional, default 'DocumentExportProperties']
		/// Parameter 3: nestingLevel of tables [optional, default 'from 3th parameter' or 0].
		/// </param>
		/// <returns>The matrix of child entities.</returns>
		/// <exception cref="ArgumentException">Not the right number of arguments for this method, or wrong argument types.</exception>
		private object __properties(object[] parameterValues)
		{
			// A parameter that is present but not a string falls back to the default instead of
			// failing, so the later null checks can never throw.
			string GetString(int index, string fallback)
			{
				if (parameterValues.Length > index)
				{
					return parameterValues[index] as string ?? fallback;
				}

				return fallback;
			}

			if (parameterValues.Length < 1 || parameterValues.Length > 4)
			{
				throw new ArgumentException("The number of arguments must be 1, 2, 3, or 4. (" + "__properties".Substring(2) + ")");
			}

			var entity = parameterValues[0] as IEntity;

			if (entity == null)
			{
				throw new ArgumentException("First parameter (entity) is null or can't be converted to IEntity. (" + "__properties".Substring(2) + ")");
			}

			string facetName = GetString(1, "Processes");

			if (facetName == null)
			{
				throw new ArgumentException("Second parameter (facetName) is null or can't be converted to string. (" + "__properties".Substring(2) + ")");
			}

			string facetViewName = GetString(2, "DocumentExportProperties");

			if (facetViewName == null)
			{
				throw new ArgumentException("Third parameter (facetViewName) is null or can't be converted to string. (" + "__properties".Substring(2) + ")");
			}

			if (!_contextToken.Context.Facets.TryGetValue(facetName, out var facet) || !facet.Type.FacetViews.TryGetValue(facetViewName, out var facetView))
			{
				throw new ArgumentException("The facet view '" + facetViewName + "' was not found in facet '" + facetName + "'. (" + "__properties".Substring(2) + ")");
			}

			int tableNestingLevel = 0;

			// The fourth parameter, when present, always sets the nesting level; with two or three
			// parameters only a trailing float is taken as the level, so a string facet or view
			// name there is never misread as a number.
			if (parameterValues.Length > 1)
			{
				if (parameterValues.Length > 3)
				{
					tableNestingLevel = Convert.ToInt32(parameterValues[3]);
				}
				else if (parameterValues[parameterValues.Length - 1] is float)
				{
					// With two or three parameters, a float in the last slot has also been passed
					// through GetString, which yields the default facet or view name because the
					// value is not a string.
					tableNestingLevel = Convert.ToInt32(parameterValues[parameterValues.Length - 1]);
				}
			}

			// The entity is added to the filters before the facet token is built, so the proxy
			// lookup and the matrix both run in the entity's context.
			ContextToken newContextToken = ContextToken.CreateFacetContextToken(ContextToken.CreateContextTokenWithExtendedFilters(_contextToken, entity, null), facet, facetView);
			ProxyBase proxy = newContextToken.FacetView.DataSource.GetProxy(newContextToken, entity.OriginKey);

			// A missing proxy is logged and yields null rather than throwing, so one absent
			// element does not abort the whole document; __properties_ext throws instead.
			if (proxy == null)
			{
				LogEvent(TraceEventType.Error, EventClass.General, Resources.Message_ErrorInExpression, "__properties", "The proxy with id " + entity.OriginKey + " was not found in facet view '" + facetViewName + "' in facet '" + facetName + "'. (__properties)");

				return null;
			}

			// Each attribute value is rendered through __attribute with the captured nesting
			// level, so nested tables in property values are indented to match the caller's table
			// depth.
			return ConversionUtility.ToChildlessMatrix(ContextToken.CreateContextTokenWithExtendedFilters(newContextToken, proxy), proxy, true, true, (value, attributeType) => __attribute(new object[] { value, attributeType, tableNestingLevel }), true);
		}

		/// <summary>
		/// Get the collection of child elements (of all proxies in the facet view specified in the parameters) as two dimensional matrix. (Core)
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter 0: entity.
		/// Parameter 1: facetName [optional, default 'Processes']
		/// Parameter 2: facetViewName [optional, default 'DocumentExportProperties']</param>
		/// <returns>The matrix of child entities.</returns>
		/// <exception cref="ArgumentException">Invalid parameters for interpreter.
		/// The number of arguments must be 1, 2 or 3. (properties_ext)
		/// {argument with index}
		/// </exception>
		private object __properties_ext(object[] parameterValues)
		{
			// A parameter that is present but not a string falls back to the default, so the null
			// checks below never fire.
			string GetString(int index, string fallback)
			{
				if (parameterValues.Length > index)
				{
					return parameterValues[index] as string ?? fallback;
				}

				return fallback;
			}

			if (parameterValues.Length < 1 || parameterValues.Length > 3)
			{
				throw new ArgumentException("The number of arguments must be 1, 2 or 3. (" + "__properties_ext".Substring(2) + ")");
			}

			var entity = parameterValues[0] as IEntity;

			if (entity == null)
			{
				throw new ArgumentException("First parameter (entity) is null or can't be converted to IEntity. (" + "__properties_ext".Substring(2) + ")");
			}

			var facetName = GetString(1, "Processes");

			if (facetName == null)
			{
				throw new ArgumentException("Second parameter (facetName) is null or can't be converted to string. (" + "__properties_ext".Substring(2) + ")");
			}

			var facetViewName = GetString(2, "DocumentExportProperties");

			if (facetViewName == null)
			{
				throw new ArgumentException("Third parameter (facetViewName) is null or can't be converted to string. (" + "__properties_ext".Substring(2) + ")");
			}

			if (!_contextToken.Context.Facets.TryGetValue(facetName, out var facet) || !facet.Type.FacetViews.TryGetValue(facetViewName, out var facetView))
			{
				throw new ArgumentException("The facet view '" + facetViewName + "' was not found in facet '" + facetName + "'. (" + "__properties_ext".Substring(2) + ")");
			}

			ContextToken newContextToken = ContextToken.CreateFacetContextToken(ContextToken.CreateContextTokenWithExtendedFilters(_contextToken, entity, null), facet, facetView);
			ProxyBase proxy = newContextToken.FacetView.DataSource.GetProxy(newContextToken, entity.OriginKey);

			if (proxy == null)
			{
				throw new ArgumentException("The proxy with id " + entity.OriginKey + " was not found in facet view '" + facetViewName + "' in facet '" + facetName + "'. (" + "__properties_ext".Substring(2) + ")");
			}

			// No value converter is passed here, so the matrix keeps raw attribute values instead
			// of the rendered output __properties produces.
			return ConversionUtility.ToChildlessMatrix(ContextToken.CreateContextTokenWithExtendedFilters(newContextToken, proxy), proxy, true, true, null, false);
		}

		/// <summary>
		/// Get the value of the property of an child element in a matrix. (Plugin-Document specific).
		/// </summary>
		/// <param name="parameterValues">The parameter values. Propertiesmatrix (of __properties()), attributyType, [defaultValue, uselongname]</param>
		/// <returns>The value of the child element.</returns>
		/// <exception cref="ArgumentException">The number of arguments must be 2, 3, or 4.
		/// First parameter (propertiesMatrix) is null or can't be converted to Matrix.
		/// Second parameter (attributeTypeName) is null or can't be converted to string.
		/// </exception>
		private object __property(object[] parameterValues)
		{
			if (parameterValues.Length < 2 || parameterValues.Length > 4)
			{
				throw new ArgumentException("The number of arguments must be 2, 3, or 4. (" + "__property".Substring(2) + ")");
			}

			var column = parameterValues[0] as ConversionUtility.ChildlessMatrix;

			if (column == null)
			{
				throw new ArgumentException("First parameter (propertiesMatrix) is null or can't be converted to Matrix. (" + "__property".Substring(2) + ")");
			}

			var attributeType = parameterValues[1] as string;

			if (attributeType == null)
			{
				throw new ArgumentException("Second parameter (attributeTypeName) is null or can't be converted to string. (" + "__property".Substring(2) + ")");
			}

			string defaultValue = string.Empty;
			var offset = 0;

			// The third parameter is taken as the default value only if it is a string; otherwise
			// it is read as the long-name flag, so both "(m, a, true)" and "(m, a, 'n/a', true)"
			// work.
			if (parameterValues.Length > 2)
			{
				var defaultValueCandidate = parameterValues[2] as string;

				if (defaultValueCandidate != null)
				{
					defaultValue = defaultValueCandidate;
					offset = 1;
				}
			}

			// offset is 1 when a default value was given, so the flag is read from index 3;
			// otherwise from index 2. Missing means short names.
			bool useLongName = parameterValues.Length > 2 + offset && Convert.ToBoolean(parameterValues[2 + offset]);

			object retVal = column.GetValue(attributeType, useLongName);

			// Null and empty strings both fall back to the default value; non-string values such
			// as numbers are returned unchanged.
			if (retVal == null || retVal is string && string.IsNullOrEmpty((string)retVal))
			{
				retVal = defaultValue;
			}

			// The culture-specific RTF replacement runs after the fallback, so a default value is
			// processed the same way as a stored value.
			if (retVal is string cast)
			{
				retVal = RtfReplaceForNonWesternCultures(cast, Culture);
			}

			return retVal;
		} // __property(object[])

		/// <summary>
		/// Gets the display name of a child element property (a display attribute type name). (Plugin-Document specific).
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter 0: The propeties matrix (akin to the __properties method).
		/// Parameter 1: The display attribute name.
		/// Parameter 2: (optional) The empty fallback.</param>
		/// <returns>The diplay name of a child element property (fallback value is any is set).</returns>
		/// <exception cref="ArgumentException">The number of arguments must be 2 or 3.
		/// First parameter (propertiesMatrix) is null or can't be converted to Matrix. [1]
		/// Second parameter (attributeTypeName) is null or can't be converted to string. [2]</exception>
		private object __propertydisplayname(object[] parameterValues)
		{
			// Four arguments are accepted although the message says 2 or 3; a fourth value is
			// never read.
			if (parameterValues.Length < 2 || parameterValues.Length > 4)
			{
				throw new ArgumentException("The number of arguments must be 2, or 3. (" + "__propertydisplayname".Substring(2) + ")");
			}

			var column = parameterValues[0] as ConversionUtility.ChildlessMatrix;

			if (column == null)
			{
				throw new ArgumentException("First parameter (propertiesMatrix) is null or can't be converted to Matrix. (" + "__propertydisplayname".Substring(2) + ")");
			}

			var attributeType = parameterValues[1] as string;

			if (attributeType == null)
			{
				throw new ArgumentException("Second parameter (attributeTypeName) is null or can't be converted to string. (" + "__propertydisplayname".Substring(2) + ")");
			}

			var defaultValue = string.Empty;


			// A non-string third parameter is ignored and the fallback stays empty.
			if (parameterValues.Length > 2 && parameterValues[2] is string defaultValueCandidate)
			{
				defaultValue = defaultValueCandidate;
			}

			var retVal = column.GetDisplayName(attributeType, false);

			if (retVal == null || retVal is string && string.IsNullOrEmpty((string)retVal))
			{
				retVal = defaultValue;
			}

			return retVal;
		}

		/// <summary>
		/// Gets the "ATX_PROFILE_TITLE + ATX_FIRST_NAME + ATX_LAST_NAME" attribute for an IEntity or "fallback message" in case that there are not reader receipts. (Plugin-Document specific).
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter 0: User origin key to load the entity from.</param>
		/// <returns>ATX_PROFILE_TITLE + ATX_FIRST_NAME + ATX_LAST_NAME attribute value of loaded entity to full name value of proxy or "fallback message" in case there are no values.</returns>
		/// <exception cref="ArgumentException">"The number of arguments must be 2 (origin key of entity and fallback text).
		/// "The first argument is null or can't be converted to IEntity.".</exception>
		private object __proxydisplayname(object[] parameterValues)
		{
			if (parameterValues.Length != 2)
			{
				throw new ArgumentException("The number of arguments must be 2 (origin key of entity and fallback text) (" + "__proxydisplayname".Substring(2) + ").");
			}

			// The fallback is read before the context check so it can be returned when no valid
			// context or entity exists.
			string retVal = parameterValues[1].ToString();

			if (retVal == null)
			{
				throw new ArgumentException("The second argument has no fallback value specified (" + "__proxydisplayname".Substring(2) + ").");
			}

			// Without a valid context nothing can be loaded, so the fallback text is returned as
			// it stands.
			if (_contextToken?.Context?.IsValid != true)
			{
				return retVal;
			}

			// Origin keys may arrive wrapped in '|' characters; they are trimmed before loading.
			// Example: "|K1|" becomes "K1".
			string param0 = parameterValues[0]?.ToString().Trim('|');

			var entity = StorageUtility.LoadByOriginKey<IEntity>(_contextToken.Context.Storage, param0);

			if (entity == null)
			{
				return retVal;
			}

			var title = __attribute(new object[] { entity, "ATX_PROFILE_TITLE" }) as string;
			var first = __attribute(new object[] { entity, "ATX_FIRST_NAME" }) as string;
			var last = __attribute(new object[] { entity, "ATX_LAST_NAME" }) as string;

			// If both first and last name are blank, the proxy's full name is used instead.
			// Otherwise the parts are joined with single spaces, and the title is left out when
			// blank: title "Dr", first "Ann", last "Lee" gives "Dr Ann Lee"; no title gives "Ann
			// Lee".
			return string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last)
				? __proxyfullname(parameterValues)
				: $"{title}{(string.IsNullOrWhiteSpace(title) ? "" : " ")}{first}{(string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last) ? "" : " ")}{last}";
		}

		/// <summary>
		/// Gets the "full name" attribute for an IEntity or "fallback message" in case that there are not reader receipts. (Plugin-Document specific).
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter 0: User origin key to load the entity from.</param>
		/// <returns>Full name value of loaded entity.</returns>
		/// <exception cref="ArgumentException">"The number of arguments must be 2 (origin key of entity and fallback text).
		/// "The first argument is null or can't be converted to IEntity.".</exception>
		private object __proxyfullname(object[] parameterValues)
		{
			if (parameterValues.Length != 2)
			{
				throw new ArgumentException("The number of arguments must be 2 (origin key of entity and fallback text) (" + "__proxyfullname".Substring(2) + ").");
			}

			string retVal = parameterValues[1].ToString();

			if (retVal == null)
			{
				throw new ArgumentException("The second argument has no fallback value specified (" + "__proxyfullname".Substring(2) + ").");
			}

			if (_contextToken?.Context?.IsValid != true)
			{
				return retVal;
			}

			string param0 = parameterValues[0]?.ToString().Trim('|');

			var entity = StorageUtility.LoadByOriginKey<IEntity>(_contextToken.Context.Storage, param0);

			if (entity == null)
			{
				return retVal;
			}

			// A missing proxy or proxy name falls back to the given text.
			return ProxyBase.Get(_contextToken.Context, entity)?.Name ?? retVal;
		}

		/// <summary>
		/// Gets the related items for an item. (Plugin-Document specific).
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// [Parameter 0]: IItem
		/// [Parameter 1]: Relation type filter as integer (1: incoming relations with type {attr}, 2: outgoing relations with type {attr}, 3: all relations with type {attr}
		/// [Parameter 2 - n (optional)]: Types filter with types of related entities (without this only one level is gone (no other relations to related entities))
		/// </param>
		/// If Types filter is set then you can set this parameter and the parameter after to decide whether you want to check relations to or over related entities:
		/// [Parameter n+1 (optional, only possible if types filter is set)]: set to true if you want to find relations to the related entities (default: true)
		/// [Parameter n+2 (optional, only possible if types filter is set)]: set to true if you want to load all related entities recursively (default: true)
		/// </params>
		/// <returns>The related item list.</returns>
		/// <exception cref="ArgumentException">Invalid parameters for interpreter.
		/// The number of arguments must be 2 to 6. (Related items)
		/// Parameter 0 is null or can't be converted to IItem.
		/// Unable to determine release behaviour.</exception>
		private object __relateditems(object[] parameterValues)
		{
			if (parameterValues.Length < 2 || parameterValues.Length > 6)
			{
				throw new ArgumentException("The number of arguments must be 2 to 6. (" + "__relateditems".Substring(2) + ")");
			}

			// paramCntr advances past each optional slot, so later parameters shift left when the
			// optional direction argument is omitted.
			int paramCntr = 0;
			var item = parameterValues[paramCntr] as IItem;
			
			if (item == null)
			{
				throw new ArgumentException(string.Format(string.Format("Parameter {0} is null or can't be converted to IItem. ({1})", 0, "__relateditems".Substring(2)), paramCntr + 1));
			}

			paramCntr++;
			int relTypeFilter = Convert.ToInt32(parameterValues[paramCntr]);
			paramCntr++;

			var relTypes = RelationTypes.Both;
			// A non-string, non-list third argument is a direction: negative means incoming,
			// positive means outgoing, and zero keeps both directions.
			if (parameterValues.Length > paramCntr && !(parameterValues[paramCntr] is string) && !(parameterValues[paramCntr] is ArrayList))
			{
				var dir = Convert.ToInt32(parameterValues[paramCntr]);
				if (dir < 0)
				{
					relTypes = RelationTypes.Predecessor;
				}
				else if (dir > 0)
				{
					relTypes = RelationTypes.Successor;
				}

				paramCntr++;
			}

			ArrayList typeFilters = null;
			if (parameterValues.Length > paramCntr)
			{
				typeFilters = parameterValues[paramCntr] as ArrayList;
				if (typeFilters == null)
				{
					// A single type name is wrapped in a list so the type filters can always be
					// enumerated.
					typeFilters = new ArrayList { parameterValues[paramCntr].ToString() };
				}
			}

			// The counter moves on even when no type filter was given, so the flags are only read
			// at their fixed positions after it.
			paramCntr++;
			// Relations to related elements are off unless requested; recursion is on unless
			// explicitly disabled.
			bool useRelationToRelated = parameterValues.Length > paramCntr && Convert.ToBoolean(parameterValues[paramCntr]);
			paramCntr++;
			bool recursive = parameterValues.Length <= paramCntr || Convert.ToBoolean(parameterValues[paramCntr]);
			paramCntr++;

			var relBehaviour = _contextToken?.Context?.Behaviours?.ReleaseBehaviour;
			if (relBehaviour == null)
			{
				throw new ArgumentException("Unable to determine release behaviour. (" + "__relateditems".Substring(2) + ")");
			}

			var released = new ArrayList();
			var relEntities = StorageUtility.GetRelatedEntities(item, relTypes, relTypeFilter, recursive);
			// For a container, the relations of its last version are added too, so relations that
			// exist only in the newer version are included.
			if (relBehaviour.IsElementContainer(item))
			{
				IEntity lastItemVersion = relBehaviour.GetLastVersionEntity(item, _contextToken, LastVersionStrategy.LastInProcessOrReleased);
				if (lastItemVersion != null)
				{
					relEntities.AddRange(StorageUtility.GetRelatedEntities(lastItemVersion, relTypes, relTypeFilter, recursive));
				}
			}

			foreach (IEntity relEntity in relEntities)
			{
				// With outgoing relations, type filters and the relation-to-related flag, an
				// element is kept only if a single intermediate element of a filtered type links
				// it to the item.
				if (relTypeFilter == 2 && typeFilters != null && typeFilters.Count > 0 && useRelationToRelated)
				{
					if (StorageUtility.GetRelations(item, relEntity, relation => 
					{
						if (((relation.RelationType & RelationTypes.Predecessor) == RelationTypes.Predecessor) ||
						    ((relation.RelationType & RelationTypes.Successor) == RelationTypes.Successor))
						{
							if (relation.IntermediateEntities != null && relation.IntermediateEntities.Length == 1)
							{
								foreach (string typeName in typeFilters)
								{
									if ((relation.IntermediateEntities[0] as IItem).Type == typeName)
									{
										return true;
									}
								}
							}
						}

						return false;
					}).Count > 0)
					{
						if (!released.Contains(relEntity))
						{
							released.Add(relEntity);
						}
					}

					continue;
				}

				if (typeFilters != null && typeFilters.Count > 0 && !useRelationToRelated)
				{
					foreach (string typeName in typeFilters)
					{
						// When the element is a container whose version type matches the filter,
						// its last version is added in place of the container.
						ReleaseCycleElementType elementType = relBehaviour?.GetReleaseCycleElementType(typeName);
						if ((relEntity as IItem).Type == typeName)
						{
							if (!released.Contains(relEntity))
							{
								released.Add(relEntity);
							}

							break;
						}

						if (elementType != null && elementType.VersionType == typeName && elementType.IsElementContainer(relEntity))
						{
							IEntity lastVersionRelEntity = relBehaviour.GetLastVersionEntity(relEntity, _contextToken.Role, _contextToken.User, LastVersionStrategy.LastInProcessOrReleased, false);
							if (lastVersionRelEntity != null && !released.Contains(lastVersionRelEntity))
							{
								released.Add(lastVersionRelEntity);
							}

							break;
						}
					}
				}
				else
				{
					if (!released.Contains(relEntity))
					{
						released.Add(relEntity);
					}
				}
			}

			// Each result is replaced by its last version and a diagram by its element container,
			// then duplicates and inaccessible elements are removed.
			return Filter<IItem, IItem>(released.AsEnumerable<IItem>()
				.Select(i => relBehaviour.GetLastVersionEntity(i, _contextToken, LastVersionStrategy.LastInProcessOrReleased) ?? i)
				.Select(e => e is IDiagram diagram ? relBehaviour.GetElementContainer(diagram) : e)
				.OfType<IItem>().Distinct(), GetFacetElementProxyCanAccessPredicate<IItem>(), _contextToken);
		}

		/// <summary>
		/// Gets the related items for an item including the related items of its related associative diagram. (Plugin-Document specific).
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// 1: IItem
		/// 2: Relation type filter as integer (1: incoming relations with type {attr}, 2: outgoing relations with type {attr}, 3: all relations with type {attr}
		/// 3 (optional): Types filter with types of related entities (without this only one level is gone (no other relations to related entities)) (default: true)
		/// 4 (optional): set to true if you want to find relations to the related entities (default: true)
		/// 5 (optional): set to true if you want to load all related entities recursively (default: true)
		/// </params>
		/// <returns>The related item list.</returns>
		private object __relatedshapes_incl_assoc_dgm(object[] parameterValues)
		{
			ArrayList ret = new ArrayList();
			ret.AddRange(__relatedshapes(parameterValues) as ArrayList);

			// 1st assoc dgm
			IShape shape = parameterValues[0] as IShape;

			// The element's shape on its association diagram is queried with the same parameters,
			// so relations drawn there are included.
			if (shape?.Item?.GetAssociationDiagram()?.GetShapesOf(shape.Item).FirstOrDefault() is IShape associationShape)
			{
				// The parameters are cloned so the caller's array keeps the original shape.
				object[] modifiedParameters = (object[])parameterValues.Clone();
				modifiedParameters[0] = associationShape;

				ret.AddRange(__relatedshapes(modifiedParameters) as ArrayList);
			}

			// 2nd assoc dgm
			if ((shape == null ? null : ShapeUtility.GetChildDiagram(shape, null, _contextToken))?.GetAssociationDiagram()?.GetShapesOf(shape.Item).FirstOrDefault() is IShape childAssociationShape)
			{
				object[] modifiedParameters1 = (object[])parameterValues.Clone();
				modifiedParameters1[0] = childAssociationShape;

				ret.AddRange(__relatedshapes(modifiedParameters1) as ArrayList);
			}

			return ret;
		}

		/// <summary>
		/// Gets the items between two items optional filtered by the types.
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter[0]: IItem 1.
		/// Parameter[1]: IItem 2.
		/// Parameter[2]: Types filter (optional).
		/// </param>
		/// <returns>The intermediate items.</returns>
		/// <exception cref="ArgumentException">Invalid parameters for interpreter.
		/// The number of arguments must be 2 or 3.
		/// </exception>
		private object __relationitems(object[] parameterValues)
		{
			if (parameterValues.Length < 2 || parameterValues.Length > 3)
			{
				throw new ArgumentException("The number of arguments must be 2 or 3. (" + "__relationitems".Substring(2) + ")");
			}

			var item1 = parameterValues[0] as IItem;
			if (item1 == null)
			{
				throw new ArgumentException(string.Format(string.Format("Parameter {0} is null or can't be converted to IItem. ({1})", 0, "__relationitems".Substring(2)), 1));
			}

			var item2 = parameterValues[1] as IItem;
			if (item2 == null)
			{
				throw new ArgumentException(string.Format(string.Format("Parameter {0} is null or can't be converted to IItem. ({1})", 0, "__relationitems".Substring(2)), 2));
			}

			ArrayList typeFilters = null;
			if (parameterValues.Length > 2)
			{
				typeFilters = parameterValues[2] as ArrayList;
				if (typeFilters == null)
				{
					typeFilters = new ArrayList { parameterValues[2].ToString() };
				}
			}

			var relBehaviour = _contextToken?.Context?.Behaviours?.ReleaseBehaviour;
			if (relBehaviour == null)
			{
				throw new ArgumentException("Unable to determine release behaviour. (" + "__relationitems".Substring(2) + ")");
			}

			var relations = StorageUtility.GetRelations(item1, item2, null);
			IEntity item1InNewVersion = null;
			IEntity item2InOldVersion = null;
			IEntity item2InNewVersion = null;
			IEntity relContainerOfItem1 = null;

			// Relations are also collected between old and new versions of both elements, so
			// intermediates that are recorded against a different version are found.
			if (relBehaviour.IsElementContainer(item1))
			{
				relContainerOfItem1 = item1;
				item1InNewVersion = relBehaviour.GetLastVersionEntity(item1, _contextToken, LastVersionStrategy.LastInProcessOrReleased);
			}
			else
			{
				relContainerOfItem1 = relBehaviour.GetElementContainer(item1);
				item1InNewVersion = item1;
			}

			// When item2 is itself a container, only the direct relations between the two items
			// are used.
			if (!relBehaviour.IsElementContainer(item2))
			{
				item2InOldVersion = relBehaviour.GetElementContainer(item2);
				item2InNewVersion = item2;
				if (item1InNewVersion != null)
				{
					relations.AddRange(StorageUtility.GetRelations(item1InNewVersion, item2InNewVersion, null));
				}

				if (item1InNewVersion != null && item2InOldVersion != null)
				{
					relations.AddRange(StorageUtility.GetRelations(item1InNewVersion, item2InOldVersion, null));
				}

				if (relContainerOfItem1 != null)
				{
					relations.AddRange(StorageUtility.GetRelations(relContainerOfItem1, item2InNewVersion, null));
				}

				if (relContainerOfItem1 != null && item2InOldVersion != null)
				{
					relations.AddRange(StorageUtility.GetRelations(relContainerOfItem1, item2InOldVersion, null));
				}
			}

			// Only relations through exactly one intermediate element are counted; with no type
			// filter, every such intermediate is returned.
			var intermediateEntities = relations.Where(relation =>
				relation.IntermediateEntities != null && relation.IntermediateEntities.Length == 1 && (typeFilters == null || typeFilters.Contains(relation.IntermediateEntities[0].Type))).Select(r => r.IntermediateEntities[0]).ToArray();

			return new ArrayList(intermediateEntities);
		}

		/// <summary>
		/// Gets the release cycle diagram related to this diagram.
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter[0]: IDiagram.
		/// </param>
		/// <returns>The release cycle diagram.</returns>
		/// <exception cref="ArgumentException">Invalid parameters for interpreter.
		/// The number of arguments must be 1.
		/// </exception>
		private object __releasecyclediagram(object[] parameterValues)
		{
			if (parameterValues.Length < 1)
			{
				throw new ArgumentException("The number of arguments must be 1. (releasecyclediagram)");
			}

			if (!(parameterValues[0] is IDiagram diagram))
			{
				throw new ArgumentException("First parameter is null or can't be converted to IDiagram. (releasecyclediagram)");
			}

			// Access rights are checked before the release-cycle diagram is read; an inaccessible
			// diagram throws rather than returning null.
			ArrayList filteredDiagram = Filter<IDiagram, IDiagram>(new[] { diagram }, GetFacetElementProxyCanAccessPredicate<IDiagram>(), _contextToken);

			if (filteredDiagram.Count == 0)
			{
				throw new ArgumentException("Insufficient access rights to first parameter, that should be a IDiagram. (releasecyclediagram)");
			}

			return (filteredDiagram[0] as IDiagram).GetReleaseCycleDiagram();
		}

		/// <summary>
		/// Gets the predecessor event state shape related to this task shape. Shape must be from release cycle diagram.
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter[0]: IShape.
		/// </param>
		/// <returns>The IShape.</returns>
		/// <exception cref="ArgumentException">Invalid parameters for interpreter.
		/// The number of arguments must be 1.
		/// </exception>
		private object __releasecyclediagrampredecessoreventshape(object[] parameterValues)
		{
			if (parameterValues.Length != 1)
			{
				throw new ArgumentException("The number of arguments must be 1. (releasecyclediagrampredecessoreventshape)");
			}

			if (!(parameterValues[0] is IShape shape))
			{
				throw new ArgumentException("First parameter is null or can't be converted to IShape. (releasecyclediagrampredecessoreventshape)");
			}

			// Only release system tasks on a release-cycle diagram have a predecessor event state,
			// so other shapes are rejected.
			if (shape.Item.Type != "OTX_SYSTASK_RELEASE")
			{
				throw new ArgumentException("First parameter IShape isn't of type 'system task release'. (releasecyclediagrampredecessoreventshape)");
			}

			var diagram = shape.Diagram;
			if (diagram.Type != "MTX_RELEASE_CYCLE_STATE")
			{
				throw new ArgumentException("First parameter IShape doesn't belong to a diagram of type 'release cycle diagram'. (releasecyclediagrampredecessoreventshape)");
			}

			return diagram.GetPredecessorStateEventShapeFromTaskShape(shape);
		}

		/// <summary>
		/// Gets the shapes from release cycle diagram that can easily be ordered.
		/// </summary>
		/// <param name="parameterValues">The parameter values.
		/// Parameter[0]: IDiagram.
		/// Parameter[1]: boolean filter whether only events should be loaded (default 0 := disabled).
		/// </param>
		/// <returns>The IShape.</returns>
		/// <exception cref="ArgumentException">Invalid parameters for interpreter.
		/// The number of arguments must be 1 or 2.
		/// </exception>
		private object __releasecyclediagramshapes(object[] parameterValues)
		{
			if (parameterValues.Length < 1 || parameterValues.Length > 2)
			{
				throw new ArgumentException("The number of arguments must be 1 or 2. (releasecyclediagram)");
			}

			if (!(parameterValues[0] is IDiagram diagram))
			{
				throw new ArgumentException("First parameter is null or can't be converted to IDiagram. (releasecyclediagram)");
			}

			int eventsOrTasks = 0;
			if (parameterValues.Length > 1)
			{
				// A value that is not an integer leaves the mode at 0, which returns all ordered
				// shapes.
				int.TryParse(parameterValues[1].ToString(), out eventsOrTasks);
			}

			ArrayList filteredDiagram = Filter<IDiagram, IDiagram>(new[] { diagram }, GetFacetElementProxyCanAccessPredicate<IDiagram>(), _contextToken);

			if (filteredDiagram.Count == 0)
			{
				throw new ArgumentException("Insufficient access rights to first parameter, that should be a IDiagram. (releasecyclediagram)");
			}

			IDiagram relDiagram = (filteredDiagram[0] as IDiagram).GetReleaseCycleDiagram();

			if (relDiagram == null)
			{
				return null;
			}

			ArrayList retVal = null;
			// A negative value returns only event shapes, a positive value only task shapes, and
			// zero returns all ordered shapes; each list is in descending order.
			if (eventsOrTasks < 0)
			{
				retVal = new ArrayList(relDiagram.GetAllEventShapesDescending().ToArray());
			}
			else if (eventsOrTasks > 0)
			{
				retVal = new ArrayList(relDiagram.GetTaskShapesDescending().ToArray());
			}
			else
			{
				retVal = new ArrayList(relDiagram.GetOrderedShapesDescending().ToArray());
			}

			return retVal;
		}
	}
}
