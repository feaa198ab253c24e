using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.External
{
	/// <summary>
	/// A kind of external system that storages can be linked to. Its systems are configured as
	/// items of ConfigurationItemType; a storage lists the systems it is linked to in the
	/// attribute ConfigurationAttributeType.
	/// </summary>
	public interface IExternalSystem
	{
		string ConfigurationAttributeType { get; }

		string ConfigurationItemType { get; }

		/// <summary>
		/// Links the storage of the context to the external system; true on success.
		/// </summary>
		bool Link(IStorageContext storageContext, IItem externalSystem);

		/// <summary>
		/// Removes the link between the storage of the context and the external system.
		/// </summary>
		bool Unlink(IStorageContext storageContext, IItem externalSystem);

		/// <summary>
		/// Passes a change of the external system item on to the system and the linked storages.
		/// </summary>
		bool Update(IItem externalSystem);
	}
}
