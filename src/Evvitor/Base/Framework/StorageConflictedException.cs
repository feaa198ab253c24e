/*
 * Signals a storage conflict and keeps the params array of storables as passed, which may be
 * empty.
 */
namespace Evvitor.Base.Framework
{

	public class StorageConflictedException : StorageException
	{

		public StorageConflictedException(params IStorable[] conflictedStorables)
		{
			ConflictedStorables = conflictedStorables;
		}

		public IStorable[] ConflictedStorables { get; private set; }
	}
}
