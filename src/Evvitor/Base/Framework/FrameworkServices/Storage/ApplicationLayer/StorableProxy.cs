namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    using Evvitor.Base.Framework.Exceptions;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using System;
    using System.Linq.Expressions;

    /// <summary>Defines the StorableProxy type.</summary>
    public class StorableProxy : IStorable
    {
        /// <summary>Defines the _storage.</summary>
        protected ApplicationLayerStorage _storage;

        /// <summary>Initializes a new instance of the <see cref="StorableProxy"/> class.</summary>
        /// <param name="storage">The storage<see cref="ApplicationLayerStorage"/>.</param>
        /// <param name="storable">The storable<see cref="IStorable"/>.</param>
        internal StorableProxy(ApplicationLayerStorage storage, IStorable storable)
        {
            this._storage = storage;
            this.OriginStorable = storable;

            // With a null storable, PrimaryKey and Context stay null. Method then falls back to
            // the storage's context.
            if (this.OriginStorable is not null)
            {
                this.PrimaryKey = PrimaryKeyProxy.Get(this._storage, this.OriginStorable.PrimaryKey);

                this.Context = this._storage.Context;
            }
        }

        /// <summary>Gets a value indicating whether IsPersistent.</summary>
        public bool IsPersistent => this.OriginStorable.TryGet(static s => s.IsPersistent, false);

        /// <summary>Gets a value indicating whether IsTransient.</summary>
        public bool IsTransient => this.OriginStorable.TryGet(static s => s.IsTransient, true);

        /// <summary>Gets the OriginStorable.</summary>
        public IStorable OriginStorable { get; }

        /// <summary>Gets the PrimaryKey.</summary>
        public IPrimaryKey? PrimaryKey { get; private set; }

        /// <summary>Gets the Storage.</summary>
        public ApplicationLayerStorage Storage => this._storage;

        IStorage IStorable.Storage => this._storage;

        /// <summary>
        /// Gets the Context
        /// NOTE: This property is added to avoid calling servicecontext getting the current context in
        /// the proxies of entity subtypes. If the ShapeProxy does not have this context we can use
        /// the Context of the ApplicationLayerStorage.
        /// </summary>
        internal IContext? Context { get; private set; }

        /// <summary>
        /// Gets the Method
        /// NOTE: We can use this property instead of the PropertyExtensions.ServiceContext.Method to
        /// avoid calling the servicecontext multiple times. The servicecontext is pretty slow.
        /// </summary>
        internal IMethod Method => this.Context is null
                    ? this.Storage.GetFromApplicationLayerStorage<IMethod>(static als => als.Context.Method)
                    : this.Context.Method;

        /// <summary>The !=.</summary>
        /// <param name="x">The x<see cref="StorableProxy"/>.</param>
        /// <param name="y">The y<see cref="StorableProxy"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public static bool operator !=(StorableProxy x, StorableProxy y)
        {
            // Two nulls are equal. A null left side with a non-null right side is unequal, and
            // otherwise Equals decides.
            if (x is null && y is null)
            {
                return false;
            }

            if (x is null)
            {
                return true;
            }

            return !x.Equals(y);
        }

        /// <summary>The ==.</summary>
        /// <param name="x">The x<see cref="StorableProxy"/>.</param>
        /// <param name="y">The y<see cref="StorableProxy"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public static bool operator ==(StorableProxy x, StorableProxy y)
        {
            if (x is null && y is null)
            {
                return true;
            }

            if (x is null)
            {
                return false;
            }

            return x.Equals(y);
        }

        /// <summary>The Equals.</summary>
        /// <param name="obj">The obj<see cref="object"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Equals(object? obj)
        {
            // Equality is decided by the underlying storable, so a proxy equals its own origin and
            // any other proxy over the same origin. This matches GetHashCode.
            if (obj is not IStorable)
            {
                return false;
            }

            if (obj is StorableProxy)
            {
                return this.OriginStorable.Equals((obj as StorableProxy)!.OriginStorable);
            }

            return this.OriginStorable.Equals(obj);
        }

        /// <summary>The GetHashCode.</summary>
        /// <returns>The <see cref="int"/>.</returns>
        public override int GetHashCode() => this.OriginStorable.GetHashCode();

        /// <summary>Defines the TrySet.</summary>
        /// <param name="propertyAccessor">The propertyAccessor<see cref="Expression{Func{Object}}"/>.</param>
        /// <param name="setter">The setter<see cref="Func{Boolean}"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        protected bool TrySet(Expression<Func<object?>> propertyAccessor, Func<bool> setter)
        {
            if (propertyAccessor is null)
            {
                throw new ParameterException(nameof(propertyAccessor), "TrySet");
            }

            if (setter is null)
            {
                throw new ParameterException(nameof(setter), "TrySet");
            }

            // Only the null checks happen here. The property accessor is never evaluated.
            return setter();
        }

        /// <summary>Defines the TrySet.</summary>
        /// <param name="propertyAccessor">The propertyAccessor<see cref="Expression{Func{Object}}"/>.</param>
        /// <param name="setter">The setter<see cref="Action"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        protected bool TrySet(Expression<Func<object?>> propertyAccessor, Action setter)
        {
            if (propertyAccessor is null)
            {
                throw new ParameterException(nameof(propertyAccessor), "TrySet");
            }

            if (setter is null)
            {
                throw new ParameterException(nameof(setter), "TrySet");
            }

            setter();
            return true;
        }
    }
}
