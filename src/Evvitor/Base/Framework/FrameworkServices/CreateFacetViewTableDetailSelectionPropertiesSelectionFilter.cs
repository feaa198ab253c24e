#pragma warning disable
#pragma warning disable RCS1036

namespace Evvitor.Base.Framework.FrameworkServices
{
	#region Using Directives

	using Utilities;

	#endregion
	#region Implementation

	/// <summary>
	/// Selectible FacetView TableProperties for Selection
	/// </summary>
	public class CreateFacetViewTableDetailSelectionPropertiesSelectionFilter : CreateFacetViewTableDetailPropertiesSelectionFilter
	{
		/// <summary>
		/// Creates a new Instance of 'CreateFacetViewTableDetailSelectionPropertiesSelectionFilter'.
		/// </summary>
		public CreateFacetViewTableDetailSelectionPropertiesSelectionFilter(Evvitor.Base.Framework.Services.ContextService.IContext context)
			: base(context)
		{
		}

		/// <summary>
		/// Defines whether an attribute should be shown or not.
		/// </summary>
		protected override bool ShowProperty(Configuration.Rules.FacetViewProperty property)
		{
			// Only selection and multi-selection attributes pass; properties that are not
			// attributes at all are dropped here, unlike the base filter, which keeps them.
			return property.IsAttribute(this.Context, out var attributeType) && attributeType.DataType.In(Method.AttributeDataType.SelectionValue,
																										  Method.AttributeDataType.MultiSelectionValue);
		}
	}

	#endregion
}
