/*
 * Reads an element's descriptive properties from a proxy and writes the stereotype and release
 * state back. ReadFromProxy fills the facet and type API names, the stereotype and an optional
 * creation id, and then, only for release-managed types, the version id, state and permalink; a
 * false result makes Element throw. WriteToProxy resolves StereoType against the configured
 * stereotypes and changes the release state only when State names a different known state.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
	public class ElementProperties
	{
		public string CreationId { get; set; }

		public string FacetName { get; set; }

		public string PermaLink { get; set; }

		public string State { get; set; }

		public string StereoType { get; set; }

		public string Type { get; set; }

		public string VersionId { get; set; }

		/// <summary>
		/// A version entity is its own version; otherwise the behaviour picks the version entity
		/// for the role and user, and finding none is an error.
		/// </summary>
		private static string GetVersionId(ProxyBase proxy, Role role, IUser user, ReleaseCycleBehaviourBase releaseBehaviour, ReleaseCycleElementType rcet)
		{
			if (rcet.IsVersionEntity(proxy.PrimaryEntity))
			{
				return proxy.PrimaryEntity.OriginKey;
			}
			IEntity versionEntity = releaseBehaviour.GetVersionEntity(proxy.PrimaryEntity, role, user);
			if (versionEntity == null)
			{
				throw new InvalidOperationException();
			}
			return versionEntity.OriginKey;
		}

		public bool ReadFromProxy(ProxyBase proxy, Role role, IUser user, ElementSettings settings = default(ElementSettings))
		{
			if (proxy == null)
			{
				return false;
			}
			if (proxy.FacetType == null)
			{
				return false;
			}
			if (!FrameworkServicesLocalizationUtility.TryGetApiName(proxy.FacetType, proxy.Storage, out var facetApiName))
			{
				return false;
			}
			// When the proxy has no element type, the primary entity type names the element; the
			// cast gives both sides of ?? one type.
			if (!FrameworkServicesLocalizationUtility.TryGetApiName((ILocalizedDisplayName)proxy.ElementType ?? proxy.PrimaryEntityType, proxy.Storage, out var typeApiName))
			{
				return false;
			}
			// Fields are assigned only after both API names resolve, but fields set here stay set
			// if a later check returns false.
			FacetName = facetApiName;
			StereoType = CommonUtility.TryGet(proxy.GetStereoType(), (ProxyBase s) => StorageUtility.GetAttributeValue<string>(s.PrimaryEntity, "AT_ID", s.OriginKey, CultureInfo.InvariantCulture));
			Type = typeApiName;
			if (settings.ResolveCreationId)
			{
				CreationId = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "application/x-attribute.creation-id", proxy.PrimaryEntity.OriginKey, CultureInfo.InvariantCulture);
			}
			ReleaseCycleBehaviourBase releaseBehaviour = proxy.Context.Behaviours.ReleaseBehaviour;
			// Types outside the release cycle succeed with VersionId, State and PermaLink left
			// null.
			if (releaseBehaviour == null || !releaseBehaviour.TryGetReleaseCycleElementType(proxy.PrimaryEntityType.Name, out var releaseCycleElementType))
			{
				return true;
			}
			string currentState = releaseBehaviour.GetCurrentState(proxy.PrimaryEntity);
			// A null state is looked up as the empty string; a state without a value type or API
			// name fails the read.
			if (!proxy.Method.ValueTypes.TryGetValue(currentState ?? string.Empty, out var stateValueType) || !FrameworkServicesLocalizationUtility.TryGetApiName(stateValueType, proxy.Storage, out var stateApiName))
			{
				return false;
			}
			VersionId = GetVersionId(proxy, role, user, releaseBehaviour, releaseCycleElementType);
			State = stateApiName;
			if (PermaLinkUtility.TryGetPermaLinkUrlString(proxy, out var permaLink, true))
			{
				PermaLink = permaLink;
			}
			return true;
		}

		public void WriteToProxy(ContextToken token, ProxyBase proxy)
		{
			ProxyBase stereoTypeProxy = (from x in token.Context.Configuration.GetStereoTypes(proxy.ElementType)
				where StorageUtility.GetAttributeValue<string>(x.PrimaryEntity, "AT_ID", CultureInfo.InvariantCulture) == StereoType
				select x).FirstOrDefault();
			// When no stereotype's AT_ID equals StereoType, null is written to the stereotype
			// attribute.
			StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "ATX_STEREO_TYPE", CultureInfo.InvariantCulture, stereoTypeProxy?.OriginKey, null);
			ReleaseCycleBehaviourBase releaseBehaviour = proxy.Context.Behaviours.ReleaseBehaviour;
			if (releaseBehaviour == null || !releaseBehaviour.TryGetReleaseCycleElementType(proxy.PrimaryEntityType.Name, out var releaseCycleElementType))
			{
				return;
			}
			string currentState = releaseBehaviour.GetCurrentState(proxy.PrimaryEntity);
			// State is written only when the current state resolves, State is non-null, differs
			// from it and is a known API name; the state attribute then gets the new value type's
			// Name. Example: current state draft with State released writes the name of the value
			// type keyed released.
			if (proxy.Method.ValueTypes.TryGetValue(currentState ?? string.Empty, out var stateValueType) && FrameworkServicesLocalizationUtility.TryGetApiName(stateValueType, proxy.Storage, out var stateApiName) && stateApiName != State && State != null && proxy.Method.ValueTypesByApiName.TryGetValue(State, out var newStateValueType))
			{
				StorageUtility.SetAttributeValue(proxy.PrimaryEntity, releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture, newStateValueType.Name, null);
			}
		}
	}
}
