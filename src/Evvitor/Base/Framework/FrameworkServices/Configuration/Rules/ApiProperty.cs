/*
 * Bundles a facet view property with its API name and, resolved once against a context at
 * construction, the attribute type or related context the property refers to, each left null when
 * the property is not one.
 */
using System.Diagnostics;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	[DebuggerDisplay("{ApiName}")]
	public class ApiProperty
	{
		/// <summary>
		/// Derives the API name from the property and the context's storage, then hands off to the
		/// other constructor.
		/// </summary>
		public ApiProperty(IContext context, FacetViewProperty property)
			: this(
				context, FrameworkServicesLocalizationUtility.GetApiName(property, context.Storage), property) {
		}

		public ApiProperty(IContext context, string apiName, FacetViewProperty property)
		{
			ApiName = apiName;
			Property = property;
			AttributeType = property.IsAttribute(context, out var at) ? at : null;
			RelatedContext = property.IsRelatedContext(context, out var rc) ? rc : null;
		}

		public string ApiName { get; }

		public IAttributeType AttributeType { get; }

		public FacetViewProperty Property { get; }

		public RelatedContextBase RelatedContext { get; }
	}
}
