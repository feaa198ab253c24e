/*
 * Wraps an existing user so that it reports itself as privileged while otherwise reflecting the
 * wrapped user's state. Reads, attribute lookups and group listing are forwarded to the wrapped
 * user. Every property setter, and adding or removing a user group, throws NotSupportedException.
 * Custom data calls, including the ones that add, update or remove entries, are still forwarded,
 * so those changes land on the wrapped user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    [DebuggerDisplay("PrivilegedUserProxy Name={Name}")]
    internal class PrivilegedUserProxy : IUser
    {
        #region Fields

        private readonly IUser _user;

        #endregion

        #region Constructors

        /// <summary>
        /// The user is not checked for null; with a null user, every forwarding member would throw
        /// NullReferenceException on first use.
        /// </summary>
        internal PrivilegedUserProxy(IUser user)
        {
            _user = user;
        }

        #endregion

        #region IUser Members

        public bool IsPersistent => _user.IsPersistent;

        public bool IsTransient => _user.IsTransient;

        public string Name
        {
            get => _user.Name;
            // Setters throw whatever value is given, even one equal to the current name.
            set => throw new NotSupportedException();
        }

        public string OriginApp
        {
            get => _user.OriginApp;
            set => throw new NotSupportedException();
        }

        public string OriginKey
        {
            get => _user.OriginKey;
            set => throw new NotSupportedException();
        }

        public string Password
        {
            get => _user.Password;
            set => throw new NotSupportedException();
        }

        public IPrimaryKey PrimaryKey => _user.PrimaryKey;

        public IEntity ReleaseVersionEntity
        {
            get => _user.ReleaseVersionEntity;
            set => throw new NotSupportedException();
        }

        public IStorage Storage => _user.Storage;

        public string Type
        {
            get => _user.Type;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// This is an explicit implementation, so the true value is seen only through an IUser
        /// reference, not through the proxy's own type.
        /// </summary>
        bool IUser.IsPrivileged => true;

        public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory)
        {
            // Custom data is not blocked: the factories run against the wrapped user's store, and
            // the result is shared with it.
            return _user.AddOrUpdateCustomData(key, addValueFactory, updateValueFactory);
        }

        public void AddUserGroup(IUserGroup userGroup)
        {
            // Group membership cannot be changed through the proxy, though GetUserGroups still
            // reads it.
            throw new NotSupportedException();
        }

        public IAttribute GetAttribute(string type, CultureInfo culture)
        {
            return _user.GetAttribute(type, culture);
        }

        public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
        {
            return _user.GetAttributes(types, cultures);
        }

        public object GetCustomData(string key)
        {
            return _user.GetCustomData(key);
        }

        public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
        {
            return _user.GetOrAddCustomData(key, valueFactory);
        }

        public IEnumerable<IUserGroup> GetUserGroups()
        {
            return _user.GetUserGroups();
        }

        public void RemoveCustomData(string key)
        {
            _user.RemoveCustomData(key);
        }

        public bool RemoveUserGroup(IUserGroup userGroup)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
