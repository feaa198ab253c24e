/*
 * Supplies a note text made of the localized "PngRenderingServiceEndpointUrlNoteValue" label and
 * the PNG rendering endpoint URL configured in the base context's storage. The entity is ignored,
 * writing is not supported, and IsEmpty always reports a value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides the NoteValue attribute for the system configuration header,
    /// displaying the PNG Rendering Service Endpoint URL used by the system.
    /// </summary>
    public class PngRenderingServiceEndpointUrlNoteValueProvider : IAttributeValueProvider
    {
        /// <inheritdoc/>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <inheritdoc/>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            var label = context.GetStrings(culture).Localize("PngRenderingServiceEndpointUrlNoteValue");
            var endpointUrl = ServiceClients.PngRenderingServiceClient.GetRenderingServiceSettingsPngEndpointUrl(context.BaseContext?.Storage!);

            // The text has the form "label: url". A null URL still yields the label followed by a
            // colon and space.
            return $"{label}: {endpointUrl}";
        }

        /// <inheritdoc/>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            throw new NotSupportedException();
        }
    }
}
