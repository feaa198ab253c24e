/*
 * Replaces the plain-text passwords of UTX_WebUser users with hashed ones, and returns true when
 * at least one password was replaced.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class HashUserPasswords : CustomStorageOperationBase
    {
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var result = false;

            // WebUser-пользователями считаются все пользователи с типом UTX_WebUser.
            var webUsers = storage
                .GetAllUsers()
                .Where(u => u.Type == "UTX_WebUser" &&
                            !string.IsNullOrEmpty(u.Password) &&
                            !u.Password.StartsWith("{hashed:", StringComparison.OrdinalIgnoreCase));

            // Empty passwords, and passwords already starting with the {hashed: prefix in any
            // letter case, were filtered out above and stay as they are.
            foreach (var webUser in webUsers)
            {
                webUser.Password = UserUtility.GetHashedPassword(webUser);
                result = true;
            }

            return result;
        }
    }
}
