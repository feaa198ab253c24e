/*
 * Contract for an authentication option that belongs to a configuration item type. Each query
 * takes the current context and a configuration item and returns the id, the return URL, or
 * whether the option is administrative, enabled, valid or visible.
 */
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Authentication
{
	public interface IAuthenticationService
	{
		string ConfigurationItemType { get; }

		string GetId(IContext context, IItem configurationItem);

		string GetReturnUrl(IContext context, IItem configurationItem);

		bool IsAdministrative(IContext context, IItem configurationItem);

		bool IsEnabled(IContext context, IItem configurationItem);

		bool IsValid(IContext context, IItem configurationItem);

		bool IsVisible(IContext context, IItem configurationItem);
	}
}
