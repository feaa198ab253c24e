/*
 * Dynamic attribute item type entry whose only behaviour is a text key of the form
 * "ItemType.{Name}", the same prefix item types use.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	[Serializable]
	public sealed class DynamicAttributeItemType : MethodEntry, IDynamicAttributeItemType
	{
		public override String DefaultTextKey
		{
			get { return String.Format("ItemType.{0}", Name); }
		}
	}
}
