/*
 * Turns a method type name into its localized display name by looking it up in the current
 * context's method definition. The lookup tables are searched in a fixed order: item, shape,
 * diagram, lane and attribute types, then attribute symbols. The first table that holds the name
 * supplies the text, which is read from the context's storage for the current UI culture.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class MethodResourceService : Evvitor.Web.Interfaces.IResourceService
    {
        public int Sequence
        {
            get { return 15; }
        }

        public string ServiceName
        {
            get { return "Evvitor Method Resource Service"; }
        }

        public string Localize(Evvitor.Base.Framework.Services.ContextService.IContext context, string name, System.Globalization.CultureInfo culture)
        {
            // A blank name, a missing or invalid context, or a context without a method all fall
            // through to null, and so does a name found in no table.
            if (!String.IsNullOrWhiteSpace(name))
            {
                if (context != null && context.IsValid && context.Method != null)
                {
                    // If one name were in two tables, the earlier table here would win; for
                    // example, a name that is both an item type and an attribute type gets the
                    // item type's display name.
                    if (context.Method.ItemTypes.ContainsKey(name))
                    {
                        return context.Method.ItemTypes[name].GetLocalizedDisplayName(context.Storage, System.Globalization.CultureInfo.CurrentUICulture);
                    }
                    else if (context.Method.ShapeTypes.ContainsKey(name))
                    {
                        return context.Method.ShapeTypes[name].GetLocalizedDisplayName(context.Storage, System.Globalization.CultureInfo.CurrentUICulture);
                    }
                    else if (context.Method.DiagramTypes.ContainsKey(name))
                    {
                        return context.Method.DiagramTypes[name].GetLocalizedDisplayName(context.Storage, System.Globalization.CultureInfo.CurrentUICulture);
                    }
                    else if (context.Method.LaneTypes.ContainsKey(name))
                    {
                        return context.Method.LaneTypes[name].GetLocalizedDisplayName(context.Storage, System.Globalization.CultureInfo.CurrentUICulture);
                    }
                    else if (context.Method.AttributeTypes.ContainsKey(name))
                    {
                        return context.Method.AttributeTypes[name].GetLocalizedDisplayName(context.Storage, System.Globalization.CultureInfo.CurrentUICulture);
                    }
                    else if (context.Method.AttributeSymbols.ContainsKey(name))
                    {
                        return context.Method.AttributeSymbols[name].GetLocalizedDisplayName(context.Storage, System.Globalization.CultureInfo.CurrentUICulture);
                    }
                }
            }

            return null;
        }
    }
}
