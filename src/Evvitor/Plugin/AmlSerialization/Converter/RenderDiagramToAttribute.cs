using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Evvitor.Base.Canvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Rendering;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Renders each diagram once per data culture of the context into an image of the configured
    /// format and hands the image to <see cref="WriteResultToEntity"/>, which stores it in the
    /// attribute. Settings: AttributeType, Format (a canvas format such as PNG, SVG or EMF; PNG
    /// when none is given). Entities other than diagrams are left as they are.
    /// </summary>
    public abstract class RenderDiagramToAttribute : CustomEntityOperationBase
    {
        protected readonly IContext _context;
        private readonly string _attributeType;
        private readonly string _format;

        public RenderDiagramToAttribute(AmlOperationSetting settings)
            : this(null, settings)
        {
        }

        public RenderDiagramToAttribute(IContext context, AmlOperationSetting settings)
            : this(context, settings,
                   settings != null && settings.TryGetValue("AttributeType", out var attributeType) ? attributeType.Value : null,
                   settings != null && settings.TryGetValue("Format", out var format) ? format.Value : null)
        {
        }

        internal RenderDiagramToAttribute(IContext context, AmlOperationSetting settings, string attributeType, string formatString)
        {
            // Without a context given, the operation works in the current one.
            _context = context ?? ServiceLocator.Current.GetService<IContextService>()?.Current;
            _attributeType = attributeType;
            _format = string.IsNullOrWhiteSpace(formatString) ? CanvasFactory.PngFormatString.ToLowerInvariant() : formatString.Trim().ToLowerInvariant();
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (!(entity is IDiagram diagram) || string.IsNullOrWhiteSpace(_attributeType)) return false;

            IMethod method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method) ?? _context?.Method;
            if (method == null) return false;

            IEnumerable<CultureInfo> cultures = _context?.DataCultures ?? (IEnumerable<CultureInfo>)new[] { CultureInfo.InvariantCulture };
            foreach (CultureInfo culture in cultures)
            {
                ICanvas canvas = CanvasFactory.CreateCanvas(_format);
                new StandardDiagramRenderer().Render(canvas, diagram, method, FontInfo.Empty, culture, true, out _);

                using (MemoryStream resultStream = new MemoryStream())
                {
                    canvas.SaveImage(resultStream, 1, canvas.Bounds, null);
                    resultStream.Position = 0;
                    WriteResultToEntity(entity, _attributeType, culture, resultStream, canvas, _format, method);
                }
            }
            return true;
        }

        /// <summary>
        /// Stores the rendered image of one culture in the entity's attribute.
        /// </summary>
        protected abstract void WriteResultToEntity(IEntity entity, string attributeType, CultureInfo culture, MemoryStream resultStream, ICanvas canvas, string format, IMethod method);
    }
}
