using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.ValidationRules
{
	/// <summary>
	/// A rule that validates a proxy as configured by a configuration item whose type is
	/// ConfigurationEntityType. Each result carries the rule that produced it.
	/// </summary>
	public interface IValidationRule
	{
		/// <summary>
		/// Type of the configuration entities that switch this rule on and set it up.
		/// </summary>
		string ConfigurationEntityType { get; }

		/// <summary>
		/// The localization key of the rule's name.
		/// </summary>
		string TextKey { get; }

		IEnumerable<OperationDataResult<IValidationRule>> Validate(IContext context, IUser user, ProxyBase proxy, IItem configurationItem);
	}
}
