/*
 * Replaces a Web API controller's JSON formatter with a new one that uses the shared default
 * serializer settings; the attribute is placed on each controller class that needs this.
 */
namespace Evvitor.Web.Controllers
{
	using System;
	using System.Net.Http.Formatting;
	using System.Web.Http.Controllers;
	using Base.Framework;

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class JsonConfigurationAttribute : Attribute, IControllerConfiguration
	{
		public void Initialize(HttpControllerSettings controllerSettings, HttpControllerDescriptor controllerDescriptor)
		{
			var formatter = controllerSettings.Formatters.JsonFormatter;
			controllerSettings.Formatters.Remove(formatter);

			formatter = new JsonMediaTypeFormatter
			{
				SerializerSettings = DefaultJsonSerializerSettings.Instance
			};
			// Index 0 puts the new formatter first in the collection that content negotiation
			// searches.
			controllerSettings.Formatters.Insert(0, formatter);
		}
	}
}
