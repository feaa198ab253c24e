namespace Evvitor.Base.Framework.Security.Connections {
    using System;

    public static class ConnectionExtensions {
        /// <summary>
        /// A new unique key that identifies one connection request.
        /// </summary>
        public static string CreateRequestKey() {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// A new secret token of the entity's side of a connection; the other side sends it back to
        /// authenticate, so it is drawn from a cryptographic random source (32 bytes as hex).
        /// </summary>
        public static string CreateToken(this IEntity entity) {
            var bytes = new byte[32];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// A missing answer (a failed or non-success call yields null) is invalid.
        /// </summary>
        public static bool Validate(this ConnectionRequestResponse response) {
            return response != null;
        }

        public static bool Validate(this ConnectionRespondResponse response) {
            return response != null;
        }
    }
}
