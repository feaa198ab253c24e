/*
 * Extends DefaultModelBinder with three cases that are checked first. Model names starting with
 * "validated" are never bound, and file uploads with no posted value bind to null. Enums parse
 * ignoring case, and a blank enum value means the first declared member.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Binders
{
	public class CustomModelBinder : DefaultModelBinder
	{
		public override object BindModel(ControllerContext controllerContext,
			ModelBindingContext bindingContext)
		{
			// The prefix check is case-sensitive, so "validatedInput" is skipped while
			// "ValidatedInput" is bound normally.
			if (bindingContext.ModelName.StartsWith("validated"))
			{
				return null;
			}

			if (typeof(HttpPostedFileBase).IsAssignableFrom(bindingContext.ModelType) &&
				bindingContext.ValueProvider.GetValue(bindingContext.ModelName) == null)
			{
				return null;
			}

			if (bindingContext.ModelType.IsEnum)
			{
				ValueProviderResult value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);

				if (value != null)
				{
					if (string.IsNullOrWhiteSpace(value.AttemptedValue))
					{
						Array values = Enum.GetValues(bindingContext.ModelType);
						if (values != null && values.Length > 0)
						{
							return values.GetValue(0);
						}
					}
					else
					{
						// A value that fails to parse is logged, and binding then falls through to
						// the default binder.
						try
						{
							return Enum.Parse(bindingContext.ModelType, value.AttemptedValue, true);
						}
						catch (Exception ex)
						{
							LoggingUtility.LogException(ex);
						}
					}
				}
			}

			return base.BindModel(controllerContext, bindingContext);
		}
	}
}
