using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Provides the name of the parent diagram
	/// </summary>
	public class GetParentName: IAttributeValueProvider
	{
		/// <summary>
        /// Creates an instance of the value provider for the specified settings.
        /// </summary>
        /// <param name="settings">Initialization values for the value provider reflecting the users input in the configuration portal.</param>
        public GetParentName(AttributeValueProviderDefinition settings)
        {
            // The context service is resolved once here and re-resolved in GetValue when it turns
            // out to be a FixedContextService.
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            // With null settings both Types and Format stay null, and GetValue then fails on
            // Types.Contains.
            if (settings != null)
            {
                KeyValueSetting typeSetting;
                // Types falls back to "MainProcessDiagram" only when the "Types" key is absent,
                // not when its value is empty.
                this.Types = settings.TryGetValue("Types", out typeSetting)
                    ? typeSetting.SplitValueToHashSet()
                    : new HashSet<string>(new[] { "MainProcessDiagram" });

				KeyValueSetting value;
				// Without a "Format" setting the parent is rendered by its name placeholder,
				// "[AT_NAME]".
				this.Format = settings.TryGetValue("Format", out value)
					? value.Value
					: "[AT_NAME]";
			}
        }

		public string Format { get; }

        public HashSet<string> Types { get; }

		private IContextService _contextService;

		#region IAttributeValueProvider Members

		/// <summary>
		/// Returns true if the specified attribute can be written by the value provider.
		/// </summary>
		/// <param name="context">Active <see cref="IContext"/>.</param>
		/// <param name="entity">Active <see cref="IEntity"/>.</param>
		/// <param name="culture">The culture for which the attribute should be read.</param>
		/// <param name="type">The <see cref="IAttributeType"/> for the attribute to be written.</param>
		/// <returns>true if the specified attribute can be written by the value provider.</returns>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture,
			   string type)
		{
            return false;			
        }

		/// <summary>
		/// Returns the formatted parent diagram which has one of the types defined in the settings.
		/// </summary>
		/// <param name="context">Active context.</param>
		/// <param name="entity">Active entity.</param>
		/// <param name="culture">The culture for which the attribute should be read.</param>
		/// <param name="type">The <see cref="IAttributeType"/> for the attribute to be read.</param>
		/// <returns>Returns the formatted value of the parent.</returns>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
            // A FixedContextService resolved during construction is replaced by the service
            // current at read time, so CurrentRole below reflects the active request.
            if (_contextService is FixedContextService)
            {
                _contextService = ServiceLocator.Current.GetService<IContextService>();
            }
            ProxyBase proxyBase = ProxyBase.Get(context, entity);
            if (proxyBase == null)
            {
                return null;
            }

            // Throws if the facet of the proxy's facet type is not among the rules' facets.
            var facet = context.Rules.Facets[proxyBase.FacetType.Name];
            var releaseBehaviour = context.Behaviours.ReleaseBehaviour;

            var contextToken = ContextToken.CreateContextToken(facet, context, _contextService.CurrentRole, null, null);

            ProxyBase parentProxy = proxyBase;
            var process = releaseBehaviour.GetReleaseCycleElementType(entity);
            IEntity proxyVersionEntity = null;

            // For a version entity, its element container is remembered so the walk below does not
            // stop at the container of that same element.
            if (process?.SupportsVersions == true && process.IsVersionEntity(entity))
            {
                proxyVersionEntity = releaseBehaviour.GetElementContainer(entity);
            }

            
            // Walks up one parent at a time until a proxy of a configured type is found that is
            // not the element's own container, or the root is passed.
            do
            {
                parentProxy = contextToken.FacetView.DataSource.GetParentProxy(contextToken, parentProxy);
                // When proxyVersionEntity is null, Equals(null) is false, so any parent of a
                // matching type qualifies.
                if (parentProxy != null && Types.Contains(parentProxy.ElementType.Name) && parentProxy.PrimaryEntity.Equals(proxyVersionEntity) == false)
                {
                    break;
                }
            } while (parentProxy != null);
            
            // Reaching the top without a match yields null, which IsEmpty reports as empty.
            if (parentProxy == null)
            {
                return null;
            }

            return parentProxy.Format(culture,this.Format);

        }

		/// <summary>
		/// Returns true if the specified attribute returns no value.
		/// </summary>
		/// <param name="context">Active <see cref="IContext"/>.</param>
		/// <param name="entity">Active <see cref="IEntity"/>.</param>
		/// <param name="culture">The culture for which the attribute should be read.</param>
		/// <param name="type">The <see cref="IAttributeType"/> for the attribute to be read.</param>
		/// <returns>True if the specified attribute returns no value.</returns>
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
            // The attribute type's own emptiness rule is preferred; plain null comparison is only
            // the fallback when the type is unknown to the method.
            if (MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                return
                    attributeType.IsEmpty(GetValue(context, entity, culture, type));
            }

            return GetValue(context, entity, culture, type) == null;
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		/// <param name="context">Active <see cref="IContext"/>.</param>
		/// <param name="entity">Active <see cref="IEntity"/>.</param>
		/// <param name="culture">The culture for which the attribute should be read.</param>
		/// <param name="type">The <see cref="IAttributeType"/> for the attribute to be written.</param>
		/// <param name="value">The new value to be written.</param>
		/// <returns><see cref="IStorable"/>s that have been updated as a consequence.</returns>
		/// <exception cref="NotSupportedException">Is always thrown because the value provider does not support writing attributes.</exception>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}

		#endregion IAttributeValueProvider Members
	}
}
