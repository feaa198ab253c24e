namespace Evvitor.Base.Framework.Security.Connections {
    using System;
    using System.Security.Cryptography;

    public static class ConnectionTokenExtensions {
        /// <summary>
        /// A new secret token of the entity's side of a connection; the other side sends it back to
        /// authenticate, so it is drawn from a cryptographic random source (32 bytes as hex).
        /// </summary>
        public static string CreateToken(this IEntity entity) {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
