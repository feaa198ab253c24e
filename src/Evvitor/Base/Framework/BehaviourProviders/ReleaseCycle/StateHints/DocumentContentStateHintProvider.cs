/*
 * Decides whether an entity shows the "document content available" state hint. A proxy is reduced
 * to its primary entity. The entity's element type must enable digital documents, and the hint key
 * is returned as soon as one linked document loads from storage. Any failed check yields null.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.StateHints
{
	public class DocumentContentStateHintProvider : IStateHintProvider
	{
		public string Name
		{
			get
			{
				return "DocumentContentStateHintProvider";
			}
		}

		public string GetHint(ContextToken token, ProxyBase proxy)
		{
			return GetHint(token, proxy.PrimaryEntity);
		}

		public string GetHint(ContextToken token, IEntity entity)
		{
			if (token == null)
			{
				return null;
			}
			if (entity == null)
			{
				return null;
			}
			var type = token.Context.RuleSet.GetElementType(entity);
			if (type == null)
			{
				return null;
			}
			if (!type.DigitalDocumentEnabled)
			{
				return null;
			}
			// Each origin key linked under this relation is tried in turn. Keys that load nothing
			// are skipped, and an empty link list falls through to null.
			var documentLinks = RelatedEntitiesContext.GetOriginKeys(entity, "ATX_DOCUMENT_CONTENT");
			foreach (var documentLink in documentLinks)
			{
				var documentEntity = StorageUtility.LoadByOriginKey<IItem>(entity.Storage, documentLink);
				if (documentEntity != null)
				{
					return "StateHint.DocumentContentHintProvider.DocumentContentAvailable";
				}
			}
			return null;
		}
	}
}
