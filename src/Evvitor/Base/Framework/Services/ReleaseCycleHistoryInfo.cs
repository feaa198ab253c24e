/*
 * Presents one release-cycle history entity as read-only values, each property reading an
 * attribute of the wrapped entity when it is accessed. The token's context supplies value types,
 * storage, behaviours and localized strings, which turn stored keys into display names in the
 * given culture.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Services
{
	public class ReleaseCycleHistoryInfo
	{
		private const string REASONS_FOR_REVISION_ATTRIBUTE = "ATX_REASONS_FOR_REVISION";
		private const string REASON_FOR_REVISION_ATTRIBUTE = "ATX_REASON_FOR_REVISION";
		private const string RELEASED_BY_ATTRIBUTE = "AT_REL_BY";
		private const string RELEASED_ON_ATTRIBUTE = "ATX_REL_ON";
		private const string VERSION_ATTRIBUTE = "ATX_VERSION";

		private readonly CultureInfo _culture;
		private readonly IEntity _entity;
		private readonly ContextToken _token;

		public ReleaseCycleHistoryInfo(ContextToken token, IEntity entity, CultureInfo culture)
		{
			_token = token;
			_entity = entity;
			_culture = culture;
		}

		/// <summary>
		/// Falls back to the external data culture when the constructor was given a null culture.
		/// </summary>
		public CultureInfo DataCulture { get { return _culture ?? ExternalServices.GetDataCulture(); } }

		[EvvitorDocumentProperty(6)]
		public IEntity Entity { get { return _entity; } }

		[EvvitorDocumentProperty(4, TextKey = "ReasonForRevision", TypeHandling = EvvitorDocumentPropertyAttribute.TypeHandlingMode.FormattedString)]
		public string ReasonForRevision { get { return _entity.GetAttributeValue<string>(REASON_FOR_REVISION_ATTRIBUTE); } }

		[EvvitorDocumentProperty(5, TextKey = "AttributeType.ATX_REASONS_FOR_REVISION", TypeHandling = EvvitorDocumentPropertyAttribute.TypeHandlingMode.FormattedString)]
		public string ReasonsForRevision
		{
			get
			{
				var values = _entity.GetAttributeValue<string[]>(REASONS_FOR_REVISION_ATTRIBUTE);

				// Yields null rather than an empty string when there are no reasons.
				if (values.IsEmpty())
				{
					return null;
				}

				var validNames = from reason in values
								 where _token.Context.Method.ValueTypes.ContainsKey(reason)
								 select reason;

				// Materializing here evaluates the filter once, so the lookup below only sees keys
				// known to exist in ValueTypes.
				validNames = validNames.ToArray();

				// Each known key becomes its localized display name. For reasons A, X, B where X
				// is no value type, the result is the names of A and B joined by a comma and a
				// space. If no key is known, the result is an empty string.
				var actualNames = from reason in validNames
								  select
							  ((ILocalizedDisplayName)_token.Context.Method.ValueTypes[reason]).GetLocalizedDisplayName
								  (_token.Context.Storage, _culture);

				return string.Join(", ", actualNames);
			}
		}

		[EvvitorDocumentProperty(1, TextKey = "AttributeType.AT_REL_BY")]
		public string ReleasedBy { get { return RelatedEntitiesContext.GetOriginKey(_entity, RELEASED_BY_ATTRIBUTE, null); } }

		[EvvitorDocumentProperty(2, TextKey = "AttributeType.AT_REL_BY")]
		public string ReleasedByDisplayName { get { return ProxyBase.Get(_token.Context, _token.Context.Storage.LoadByOriginKey<IUser>(ReleasedBy), null)?.Name; } }

		[EvvitorDocumentProperty(3, TextKey = "AttributeType.ATX_REL_ON")]
		public DateTime ReleasedOn { get { return _entity.GetAttributeValue<DateTime>(RELEASED_ON_ATTRIBUTE); } }

		[EvvitorDocumentProperty(7, TextKey = "AttributeType.ATX_REL_ON")]
		public string ReleasedOnDisplay { get { return _entity.GetAttributeValueForDisplay(RELEASED_ON_ATTRIBUTE, _culture); } }

		/// <summary>
		/// Reads the state from the attribute named by the entity's release-cycle element type,
		/// using AT_STATE_1 when there is no element type or it names no state attribute.
		/// </summary>
		public string State { get { return _entity.GetAttributeValue<string>(_token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(_entity)?.StateAttribute ?? "AT_STATE_1"); } }

		public string StateName { get { return _token.Context.GetStrings(_culture).Localize("ValueType." + State); } }

		[EvvitorDocumentProperty(0, TextKey = "AttributeType.ATX_VERSION")]
		public string Version { get { return _entity.GetAttributeValue<string>(VERSION_ATTRIBUTE); } }
	}
}
