/*
 * Narrows selectable element types to those the base filter accepts that also have digital
 * documents enabled, and reports itself as not nullable.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices {
  internal class DocumentTemplateElementTypeSelectionFilter : ElementTypeSelectionFilter {
    public DocumentTemplateElementTypeSelectionFilter(IContext context, SettingsBase settings) : base(context, settings) {}

    public override bool IsNullable => false;

    protected override bool FilterElementType(ElementType type) {
      // The base check runs first, so a type must pass it before DigitalDocumentEnabled is read;
      // either test failing excludes the type.
      return base.FilterElementType(type) && type.DigitalDocumentEnabled;
    }
  }
}
