using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
  /// <summary>
  /// State of the repository at a certain transaction.
  /// </summary>
  public interface ITransaction : IDisposable
  {
    /// <summary>
    /// Identifies this transaction.
    /// </summary>
    Guid Id { get; }

    bool IsCommited { get; }

    IStorage Storage { get; }

    /// <summary>
    /// After Commit, IsCommited should read true. Dispose the transaction afterwards.
    /// </summary>
    void Commit();

    /// <summary>
    /// During the transaction we store which entities were changed. The consistency check has to provide a list of entities to 
    /// the consistency check service in order to pass through just these changed entities. 
    /// </summary>
    IEnumerable<IEntity> GetConsistencyCheckEntities();

    /// <summary>
    /// During the transaction we store which entities were changed. The consistency check has to provide a list of entities to 
    /// the consistency check service in order to pass through just these changed entities. 
    /// </summary>
    IEnumerable<IEntity> GetDeletedConsistencyCheckEntities();

    void Rollback();
  }
}
