/*
 * Holds route values as plain strings, among them controller, action, area, Id, SubId, Tenant and
 * RenderMode; nothing is validated or defaulted, so every property starts null.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public class RouteInformation
	{
		public RouteInformation() { }

		public string Action { get; set; }

		public string Area { get; set; }

		public string Controller { get; set; }

		public string Data { get; set; }

		public string Extension { get; set; }

		public string Id { get; set; }

		public string Lcid { get; set; }

		public string RenderMode { get; set; }

		public string RouteName { get; set; }

		public string StorageCollection { get; set; }

		public string SubId { get; set; }

		public string Tenant { get; set; }

		public string Variant { get; set; }

	}
}
