/*
 * Wraps a stored perma link: its Id, its item and its parsed properties. Most members defer to
 * PermaLinkProperties and yield null or false when Properties is null. CheckIfLinkedElementExists
 * and GetTitle load the entity named by the properties' context key from the context's storage.
 * When no plain display name is available, GetTitle falls back to a released, in-process or
 * expired version, or to a localized facet and view name.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;


namespace Evvitor.Base.Framework.FrameworkServices.Web
{
	public class PermaLink
	{
		public string Id { get; internal set; }

		public IItem Item { get; internal set; }

		public PermaLinkProperties Properties { get; internal set; }

		public bool CheckIfLinkedElementExists (IContext context)
		{
			if (context == null)
			{
				return false;
			}

			// Returns true only when a context key is set and an entity with that origin key
			// loads.
			if (this.Properties?.ContextKey != null)
			{
				IEntity required = context.Storage.LoadByOriginKey<IEntity>(this.Properties.ContextKey);

				if (required == null)
				{
					return false;
				}
				
				return true;
			}

			return false;
		}

		public string GetExpandedLinkUrlString (
			string baseAddress,
			string collectionId,
			string databaseId,
			IUser user,
			IContext context,
			Dictionary<string, string> overrides = null)
		{
			return this.Properties?.GetExpandedLinkUrlString (
				baseAddress,
				collectionId,
				databaseId,
				user,
				context,
				overrides);
		}

		/// <summary>
		/// This context-free overload passes fixed literal segments together with Id, whereas the
		/// overload below passes the context instead.
		/// </summary>
		public string GetPermaLinkUrlString ()
		{
			return PermaLinkProperties.GetPermaLinkUrlString ("~", "{storagecollection}", "{tenant}", Id);
		}

		public string GetPermaLinkUrlString (IContext context)
		{
			return PermaLinkProperties.GetPermaLinkUrlString (context,	Id);
		}

		public string GetTitle (IContext context, System.Globalization.CultureInfo culture)
		{
			if (context == null)
			{
				throw new ParameterException ("context", nameof (GetTitle));
			}

			// This is computed up front because both the version fallback and the facet title need
			// it.
			var facetView = this.Properties?.GetFacetViewKey (context);

			// if entity exists, the title is the entity's display name
			if (this.Properties?.ContextKey != null)
			{
				var required = context.Storage.LoadByOriginKey<IEntity>(this.Properties.ContextKey);

				// A context key that no longer resolves yields null, and the facet title below is
				// not tried.
				if (required == null)
				{
					return null;
				}

				var title = required.GetDisplayName (culture);
				if (string.IsNullOrWhiteSpace (title))
				{
					
					// Only a blank display name triggers the version lookup, which needs both the
					// facet and its view to resolve; if they don't, the blank title is returned.
					var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;
					if (releaseBehaviour != null)
					{
						if (!string.IsNullOrWhiteSpace(this.Properties?.FacetTypeName) && !string.IsNullOrWhiteSpace(facetView) && context.Facets.TryGetValue (this.Properties?.FacetTypeName, out Facet facet) && facet.Type.FacetViews.TryGetValue (facetView, out FacetView view))
						{
							// The token combines the context, the current role, the current user,
							// the facet and its view.
							ContextToken token = new (context, ServiceLocator.Current.GetService<IContextService>().CurrentRole, context.Storage.CurrentUserEntity, facet, view, default);
							IEntity versionEntity = releaseBehaviour.GetReleasedOrInProcessOrExpiredVersionEntity (token, required);

							if (versionEntity == null)
							{
								return null;
							}

							return versionEntity.GetDisplayName(culture);
						}
					}
				}

				return title;
			}

			// if entity does not exist, the title is Facet / FacetView
			if (!string.IsNullOrWhiteSpace(this.Properties?.FacetTypeName) && !string.IsNullOrWhiteSpace (facetView) && context.Facets.TryGetValue (this.Properties?.FacetTypeName, out Facet facet2) && facet2.Type.FacetViews.TryGetValue(facetView, out FacetView view2))
			{
				// Localization keys are built from the facet type name and the view key; e.g.
				// FacetTypeName Process and view Overview give FacetType.Process and
				// FacetType.Process.Overview, joined with a slash.
				var facetTypeName = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName (FrameworkServicesLocalizationUtility.AsLocalizable ("FacetType." + this.Properties?.FacetTypeName), context.Storage, culture);
				var facetViewName = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName (FrameworkServicesLocalizationUtility.AsLocalizable ("FacetType." + this.Properties?.FacetTypeName + "." + view2?.Key), context.Storage, culture);
				return facetTypeName + "/" + facetViewName;
			}

			// no info retrieved
			return null;
		}

		public bool HasValidTarget (IUser user, IContext context, bool requireViewerMode = false)
		{
			return this.Properties?.HasValidTarget (user, context, requireViewerMode) ?? false;
		}

		/// <summary>
		/// Static type keys for the perma link item and its attributes.
		/// </summary>
		public static readonly string ItemType = "LNK_PERMANENT";

		public static readonly string IdAttributeType = "AT_ID";

		public static readonly string LinkHashAttributeType = "ATX_LINK_HASH";
		public static readonly string LinkPropertiesAttributeType = "ATX_LINK_PROPERTIES";
		public static readonly string LinkTypeAttributeType = "ATX_LINK_TYPE";
		public static readonly string LinkTypeFeedbackAttributeType = "ATX_LINK_TYPE_FEEDBACK";
		public static readonly string LinkValueAttributeType = "ATX_LINK_VALUE";
		public static readonly string OriginKeys = "application/x-attribute.origin-keys";
	}
}
