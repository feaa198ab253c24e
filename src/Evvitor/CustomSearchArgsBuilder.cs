namespace Evvitor;

using System.Collections.Generic;
using System.Linq;
using Base.Framework;
using Base.Framework.Storage;

/// <summary>
/// Fluent builder for a search through a stored procedure of the storage; each setter returns the
/// same instance, and parameters accumulate (a later value for the same name wins).
/// </summary>
public class CustomSearchArgsBuilder : QueryArgsBuilder, ICustomSearchArgs
{
    private readonly IStorage _storage;
    private readonly Dictionary<string, string> _parameters = new();
    private string _storedProcedureName;

    public CustomSearchArgsBuilder(IStorage storage)
        : base(typeof(ICustomSearchArgs))
    {
        this._storage = storage;
    }

    IReadOnlyDictionary<string, string> ICustomSearchArgs.Parameters => this._parameters;

    string ICustomSearchArgs.StoredProcedureName => this._storedProcedureName;

    public CustomSearchArgsBuilder AppendParameters(IDictionary<string, string> parameters)
    {
        foreach (var parameter in parameters.CheckNull())
        {
            this._parameters[parameter.Key] = parameter.Value;
        }
        return this;
    }

    public CustomSearchArgsBuilder WithStoredProcedureName(string storedProcedureName)
    {
        this._storedProcedureName = storedProcedureName;
        return this;
    }

    public override IEnumerable<IEntity> Execute()
    {
        return this._storage.Execute(this) ? ((IQueryArgs)this).SearchResult : Enumerable.Empty<IEntity>();
    }

    /// <summary>
    /// A stored procedure runs only in the storage; an in-memory set has none, so nothing is found.
    /// </summary>
    public override IEnumerable<IEntity> Execute(IEnumerable<IEntity> source)
    {
        return Enumerable.Empty<IEntity>();
    }

    /// <summary>
    /// <paramref name="success"/> is false when the storage cannot run the stored procedure itself.
    /// </summary>
    public override IEnumerable<IEntity> Execute(out bool success)
    {
        success = this._storage.Execute(this);
        return success ? ((IQueryArgs)this).SearchResult : Enumerable.Empty<IEntity>();
    }
}
