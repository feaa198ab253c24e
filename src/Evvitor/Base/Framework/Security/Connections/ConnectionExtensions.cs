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
