/*
 * Lets TypeConverter callers turn any ISelectableValue into its Name string; only conversion from
 * types assignable to ISelectableValue is overridden.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
    internal class SelectableValueConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return typeof(ISelectableValue).IsAssignableFrom(sourceType);
        }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // When TryCast yields null, the result is null rather than an exception.
            return value.TryCast<ISelectableValue>()?.Name;
        }



    }
}
