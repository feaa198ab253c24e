namespace Evvitor
{
    /// <summary>
    /// File information.
    /// </summary>
    public static class Info
    {
        /// <summary>
        /// Company legal name.        
        /// </summary>
        public const string COMPANY = "Minofen GmbH";

        /// <summary>
        /// Copyright.
        /// </summary>
        public const string COPYRIGHT = "Copyright (c) 2021 Minofen GmbH";
        /// <summary>
        /// Company URL.
        /// </summary>
        public const string COMPANY_URL = "https://www.minofen.example";
        /// <summary>
        /// Support e-mail.
        /// </summary>
        public const string SUPPORT_EMAIL = "support@minofen.example";
    }
}
