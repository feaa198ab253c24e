/*
 * Holds the target of a permanent link (role, area, controller, action, facet type and view, and
 * context, version and selection keys) and round-trips it as XML. When a link is built or checked,
 * DetermineAdjustedDetails first picks an Editor or Viewer role. It then resolves the context key
 * and then the version key through the context's release behaviour. Both GetExpandedLinkUrlString
 * and HasValidTarget use these adjusted values, while the stored properties stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Web
{
	public class PermaLinkProperties : ISerializationBehaviour
	{
		/// <summary>
		/// Backing value for ContextKey; it is read only while VersionKey is blank.
		/// </summary>
		private string _contextKey;

		public string ActionId { get; set; }
		public string AreaId { get; set; }
		/// <summary>
		/// A non-blank VersionKey overrides the stored value: after setting ContextKey to "c1" with
		/// VersionKey "v1", reading ContextKey gives "v1".
		/// </summary>
		public string ContextKey
		{
			get { return !string.IsNullOrWhiteSpace(VersionKey) ? VersionKey : _contextKey; }
			set { _contextKey = value; }
		}
		public string ControllerId { get; set; }
		public string FacetTypeName { get; set; }
		public string FacetViewKey { get; set; }
		public bool LinkToLatestVersion { get; set; }
		public string RoleId { get; set; }
		public string SelectionKey { get; set; }
		public string VersionKey { get; set; }

		/// <summary>
		/// Goes through SetXmlString, so a blank string yields an instance with all properties at
		/// their defaults.
		/// </summary>
		public static PermaLinkProperties Create(string xmlPropertiesString)
		{
			var properties = new PermaLinkProperties();
			properties.SetXmlString(xmlPropertiesString);
			return properties;
		}

		/// <summary>
		/// Plain concatenation with no trimming or escaping: ("base", "c", "d", "p") gives
		/// "base/c/d/go/p".
		/// </summary>
		public static string GetPermaLinkUrlString(string baseAddress, string collectionId, string databaseId,
		                                           string permaLinkId)
		{
			return baseAddress + "/" + collectionId + "/" + databaseId + "/go/" + permaLinkId;
		}
		/// <summary>
		/// Trailing slashes are trimmed from the web app URL; if the context or its URL is null,
		/// the null concatenates as empty and the result is "/go/" plus the id.
		/// </summary>
		public static string GetPermaLinkUrlString(IContext context, string permaLinkId)
		{
			return context?.EvvitorWebAppUrl?.TrimEnd('/') + "/go/" + permaLinkId;
		}

		public void Deserialize(string serializedValue)
		{
			// Blank input gives a fresh default instance; otherwise the XmlSerializer parses the
			// text and throws InvalidOperationException on malformed XML.
			var deserializedValue = string.IsNullOrWhiteSpace(serializedValue) ? new PermaLinkProperties() : new XmlSerializer(GetType()).Deserialize(new StringReader(serializedValue)) as PermaLinkProperties;
			RoleId = deserializedValue.RoleId;
			AreaId = deserializedValue.AreaId;
			ControllerId = deserializedValue.ControllerId;
			ActionId = deserializedValue.ActionId;
			FacetTypeName = deserializedValue.FacetTypeName;
			// The source's getter returns its VersionKey when that is non-blank, so in that case
			// the stored context key here becomes the version key.
			ContextKey = deserializedValue.ContextKey;
			VersionKey = deserializedValue.VersionKey;
			SelectionKey = deserializedValue.SelectionKey;
			LinkToLatestVersion = deserializedValue.LinkToLatestVersion;
			FacetViewKey = deserializedValue.FacetViewKey;
		}
		public IEntity GetBaseEnity(IContext context)
		{
			return StorageUtility.LoadByOriginKey<IEntity>(context.Storage, VersionKey ?? ContextKey);
		}
		/// <summary>
		/// Adjusted role and keys are computed with viewer mode not forced, so Editor users get
		/// editor-resolved versions. When overrides holds "data" or "lcid", those values replace
		/// the lowercase role name and the user's primary culture LCID. FacetTypeName must be
		/// non-null for the Feedbacks check.
		/// </summary>
		public string GetExpandedLinkUrlString(string baseAddress, string collectionId, string databaseId, IUser user, IContext context, Dictionary<string, string> overrides = null)
		{
			string adjustedVersionKey, adjustedContextKey;
			Role adjustedRole;
			DetermineAdjustedDetails(user, context, false, out adjustedRole, out adjustedContextKey, out adjustedVersionKey);
			// TrimEnd removes every trailing slash, so "a//" becomes "a".
			if (baseAddress.EndsWith("/", StringComparison.Ordinal)) baseAddress = baseAddress.TrimEnd('/');

			var facetViewKey = GetFacetViewKey(context);
			if (FacetTypeName.Equals("Feedbacks"))
			{
				var feedback = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, VersionKey ?? ContextKey);

				// Determine recipients (All participants, Assigned To, Sent By)
				var recipients = feedback.GetOriginKeys("ATX_PARTICIPANTS", null).Union(feedback.GetOriginKeys("ATX_ASSIGNED_TO", null)).Union(feedback.GetOriginKeys("ATX_FEEDBACK_SENT_BY", null));

				// A user who is not a participant, assignee or sender of the feedback entity is
				// sent to the "Architecture" view instead of the resolved one.
				if (!recipients.Contains(user.OriginKey))
				{
					facetViewKey = "Architecture";
				}
			}

			// Null segments concatenate as empty. For example, with no selection and a master
			// variant the tail reads ".../Type.html#/goto/view/ctx/ver//". The variant key comes
			// from the raw VersionKey, not the adjusted one.
			return baseAddress + "/" +
				collectionId + "/" +
				databaseId + "/" +
				(overrides.GetValue("data") ?? adjustedRole.ToString().ToLower()) + "/" +
				(overrides.GetValue("lcid") ?? UserUtility.GetPrimaryCulture(user, context, true).LCID.ToString(CultureInfo.InvariantCulture)) + "/" +
				AreaId + "/" +
				ControllerId + "/" +
				ActionId + "/" +
				FacetTypeName +  ".html#/goto/" +
				facetViewKey?.ToLower() + "/" + adjustedContextKey + "/" + adjustedVersionKey + "/" + SelectionKey + "/" + GetVariantKey(context);
		}
		/// <summary>
		/// An explicit FacetViewKey wins. Otherwise this uses the default view of the element type
		/// of the loaded entity, and returns null when the entity or its element type is missing.
		/// </summary>
		public string GetFacetViewKey(IContext context)
		{
			if (!string.IsNullOrWhiteSpace(FacetViewKey))
				return FacetViewKey;
			var contextEntity = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, VersionKey ?? ContextKey);
			if (contextEntity == null)
				return null;
			var contextElementType = context.RuleSet.GetElementType(contextEntity);
			if (contextElementType == null)
				return null;
			return contextElementType.DefaultView.Key;
		}
		/// <summary>
		/// The hash is the SHA-512 of exactly the XML text that is returned.
		/// </summary>
		public string GetXmlString(out string hash)
		{
			var xml = GetXmlString();
			hash = CommonUtility.GetSHA512Hash(xml);
			return xml;
		}
		public string GetXmlString()
		{
			return Serialize();
		}
		/// <summary>
		/// A null token fails. Each non-blank key must load from the token's storage, and blank
		/// keys are skipped. Because ContextKey reads VersionKey when that is set, the context
		/// check can repeat the version lookup.
		/// </summary>
		public bool HasValidEntityKey(ContextToken token)
		{
			if (token == null)
				return false;
			if (!string.IsNullOrWhiteSpace(ContextKey) && StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, ContextKey) == null)
				return false;
			if (!string.IsNullOrWhiteSpace(VersionKey) && StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, VersionKey) == null)
				return false;
			if (!string.IsNullOrWhiteSpace(SelectionKey) && StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, SelectionKey) == null)
				return false;
			return true;
		}
		/// <summary>
		/// The checks run in this order: the adjusted details, where requireViewerMode forces the
		/// Viewer role; then the facet type and view must exist in the context; then each adjusted
		/// key must load; and last the data source must yield an accessible proxy.
		/// </summary>
		public bool HasValidTarget(IUser user, IContext context, bool requireViewerMode = false)
		{
			string adjustedVersionKey, adjustedContextKey;
			Role adjustedRole;
			DetermineAdjustedDetails(user, context, requireViewerMode, out adjustedRole, out adjustedContextKey, out adjustedVersionKey);
			var facetViewKey = GetFacetViewKey(context);
			var typeName = FacetTypeName;
			if (string.IsNullOrWhiteSpace(typeName) || string.IsNullOrWhiteSpace(facetViewKey))
				return false;
			Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet facet;
			FacetView facetView;
			if (!context.Facets.TryGetValue(typeName, out facet) || !facet.Type.FacetViews.TryGetValue(facetViewKey, out facetView))
				return false;
			if (!string.IsNullOrWhiteSpace(adjustedContextKey) && StorageUtility.LoadByOriginKey<IEntity>(context.Storage, adjustedContextKey) == null)
				return false;
			if (!string.IsNullOrWhiteSpace(adjustedVersionKey) && StorageUtility.LoadByOriginKey<IEntity>(context.Storage, adjustedVersionKey) == null)
				return false;
			if (!string.IsNullOrWhiteSpace(SelectionKey) && StorageUtility.LoadByOriginKey<IEntity>(context.Storage, SelectionKey) == null)
				return false;
			Evvitor.Base.Framework.BusinessObjects.ProxyBase proxy = null;
			var combinedFacetView = facetView as ICombinedFacetView;
			if (combinedFacetView != null)
			{
				var combinedFacetViews = combinedFacetView.GetAllFacetViewRefs().Select(fvr => facet.Type.FacetViews[fvr.Key]);
				var foundProxy = false;
				// For a combined view, a sub-view that yields no proxy does not fail the check,
				// but at least one sub-view must have produced a proxy, which is what the final
				// foundProxy test ensures.
				return combinedFacetViews.All(fv =>
				{
					var requestToken = new ContextToken(context, adjustedRole, user, facet, fv);
					var selection = new FacetViewSelection(requestToken, adjustedContextKey, SelectionKey, null, adjustedVersionKey);
					if (!fv.DataSource.TryGetProxy(selection, out proxy))
						return true;
					foundProxy = foundProxy || proxy != null;
					return proxy != null && proxy.CanAccess(requestToken);
				}) && foundProxy;
			}
			// A single view passes only if TryGetProxy succeeds, the proxy is non-null and
			// CanAccess allows the request token.
			var requestToken2 = new ContextToken(context, adjustedRole, user, facet, facetView);
			var selection2 = new FacetViewSelection(requestToken2, adjustedContextKey, SelectionKey, null, adjustedVersionKey);
			return facetView.DataSource.TryGetProxy(selection2, out proxy) && proxy != null && proxy.CanAccess(requestToken2);
		}
		/// <summary>
		/// Compares all ten properties with ordinal string equality. ContextKey is compared through
		/// its getter, so two instances with the same non-blank VersionKey match even if their
		/// stored context keys differ.
		/// </summary>
		public bool IsEquivalent(PermaLinkProperties other)
		{
			if (other == null)
				return false;
			return RoleId == other.RoleId &&
				AreaId == other.AreaId &&
				ControllerId == other.ControllerId &&
				ActionId == other.ActionId &&
				FacetTypeName == other.FacetTypeName &&
				ContextKey == other.ContextKey &&
				VersionKey == other.VersionKey &&
				SelectionKey == other.SelectionKey &&
				LinkToLatestVersion == other.LinkToLatestVersion &&
				FacetViewKey == other.FacetViewKey;
		}
		/// <summary>
		/// Mapping the empty prefix to the empty namespace keeps the xsi and xsd declarations off
		/// the root element. ContextKey is written through its getter.
		/// </summary>
		public string Serialize()
		{
			using (var stringWriter = new StringWriter())
			{
				var ns = new XmlSerializerNamespaces();
				ns.Add("", "");
				new XmlSerializer(GetType()).Serialize(stringWriter, this, ns);
				return stringWriter.ToString();
			}
		}
		public void SetXmlString(string xml)
		{
			Deserialize(xml);
		}
		/// <summary>
		/// Loads the context entity and corrects it to its real version entity, flagging a switch
		/// when the origin key changed (compared ignoring case). Editors then get the last version
		/// and viewers the latest released version, and the key is replaced only if an entity
		/// results. With no release behaviour the entity becomes null and the original key is kept,
		/// but the switch flag is still set whenever that key is non-null.
		/// </summary>
		private string DetermineAdjustedContextKey(IUser user, IContext context, Role adjustedRole, ReleaseCycleBehaviourBase releaseBehaviour, out bool isVersionableContextEntity, out bool neededSwitchToRealVersionEntity)
		{
			isVersionableContextEntity = false;
			neededSwitchToRealVersionEntity = false;
			var adjustedContextKey = ContextKey;
			var contextEntity = context != null ? StorageUtility.LoadByOriginKey<IEntity>(context.Storage, adjustedContextKey) : null;
			if (contextEntity != null)
			{
				contextEntity = releaseBehaviour?.GetPossiblyCorrectedVersionEntity(contextEntity, out isVersionableContextEntity);
				neededSwitchToRealVersionEntity = neededSwitchToRealVersionEntity || (!StringComparer.OrdinalIgnoreCase.Equals(adjustedContextKey, contextEntity?.OriginKey));
			}
			if (contextEntity != null)
				contextEntity = (adjustedRole != Role.Viewer) ? releaseBehaviour?.GetLastVersionEntity(contextEntity, adjustedRole, user, LastVersionStrategy.DetectFromRole, false) : releaseBehaviour?.GetLatestReleasedVersionEntity(contextEntity, adjustedRole, user);
			if (contextEntity != null)
				adjustedContextKey = contextEntity.OriginKey;
			return adjustedContextKey;
		}
		/// <summary>
		/// The role is Viewer unless viewer mode is not required and the user is in the Editor
		/// role. The context key is resolved first because the version step needs its two flags.
		/// </summary>
		private void DetermineAdjustedDetails(IUser user, IContext context, bool requireViewerMode, out Role adjustedRole, out string adjustedContextKey, out string adjustedVersionKey)
		{
			var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
			adjustedRole = Role.Viewer;
			if (!requireViewerMode && user != null && user.IsInRole(Role.Editor))
				adjustedRole = Role.Editor;
			bool isVersionableContextEntity, neededSwitchToRealVersionEntity;
			adjustedContextKey = DetermineAdjustedContextKey(user, context, adjustedRole, releaseBehaviour, out isVersionableContextEntity, out neededSwitchToRealVersionEntity);
			adjustedVersionKey = DetermineAdjustedVersionKey(user, context, adjustedRole, adjustedContextKey, releaseBehaviour, isVersionableContextEntity, neededSwitchToRealVersionEntity);
		}
		/// <summary>
		/// A null VersionKey on a versionable context falls back to the original ContextKey, or to
		/// the adjusted key if a switch happened. Further resolution runs only for
		/// LinkToLatestVersion or viewers and needs a release behaviour. For example, a viewer
		/// without LinkToLatestVersion keeps a visible version, while a version that is not visible
		/// is replaced by the latest released one.
		/// </summary>
		private string DetermineAdjustedVersionKey(IUser user, IContext context, Role adjustedRole, string adjustedContextKey, ReleaseCycleBehaviourBase releaseBehaviour, bool isVersionableContextEntity, bool neededSwitchToRealVersionEntity)
		{
			var adjustedVersionKey = VersionKey;
			if (adjustedVersionKey == null && isVersionableContextEntity)
				adjustedVersionKey = !neededSwitchToRealVersionEntity ? ContextKey : adjustedContextKey;
			if (LinkToLatestVersion || adjustedRole == Role.Viewer)
			{
				var versionEntity = context != null ? StorageUtility.LoadByOriginKey<IEntity>(context.Storage, adjustedVersionKey) : null;
				if (!LinkToLatestVersion && releaseBehaviour.IsVisibleInViewerMode(versionEntity, adjustedRole, user))
					return adjustedVersionKey;
				if (versionEntity != null)
				{
					bool x;
					versionEntity = releaseBehaviour?.GetPossiblyCorrectedVersionEntity(versionEntity, out x);
				}
				if (versionEntity != null)
					versionEntity = (adjustedRole != Role.Viewer) ? releaseBehaviour?.GetLastVersionEntity(versionEntity, adjustedRole, user, LastVersionStrategy.DetectFromRole, false) : releaseBehaviour?.GetLatestReleasedVersionEntity(versionEntity, adjustedRole, user);
				if (versionEntity != null)
					adjustedVersionKey = versionEntity.OriginKey;
			}
			return adjustedVersionKey;
		}
		/// <summary>
		/// Returns the variant id only when the version entity loads and its variant exists and is
		/// not the master; in every other case it returns null.
		/// </summary>
		private string GetVariantKey(IContext context)
		{
			var versionEntity = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, VersionKey);
			if (versionEntity == null)
				return null;
			var variant = context.Behaviours.ReleaseBehaviour.GetVariant(versionEntity);
			if (variant?.IsMaster == false)
				return variant.Id;
			return null;
		}
	}
}
