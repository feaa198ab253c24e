/*
 * Base for query builders that holds the command type and the search result the storage writes
 * back through IQueryArgs; subclasses supply the three Execute forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;

namespace Evvitor
{
  public abstract class QueryArgsBuilder : IQueryArgs
  {
    private readonly Type _commandType;
    private IEnumerable<IEntity> _searchResult;

    protected QueryArgsBuilder(Type commandType)
    {
      this._commandType = commandType;
    }

    Type ICommandArgs.CommandType => this._commandType;

    IEnumerable<Type> ICommandArgs.SupportedCommandTypes
    {
      // The setter discards the value, so any supported command types a caller assigns are
      // ignored.
      set { }
    }

    IEnumerable<IEntity> IQueryArgs.SearchResult
    {
      get => this._searchResult;
      // A null written here is stored as an empty sequence.
      set => this._searchResult = value ?? Enumerable.Empty<IEntity>();
    }

    public abstract IEnumerable<IEntity> Execute();

    public abstract IEnumerable<IEntity> Execute(IEnumerable<IEntity> source);

    public abstract IEnumerable<IEntity> Execute(out bool success);
  }
}
