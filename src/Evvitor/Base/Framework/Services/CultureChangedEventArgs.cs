namespace Evvitor.Base.Framework.Services
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Culture Changed event arguments.
    /// </summary>
    public class CultureChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CultureChangedEventArgs"/> class.
        /// </summary>
        /// <param name="newCulture">New culture.</param>
        /// <param name="oldCulture">Old culture.</param>
        public CultureChangedEventArgs(CultureInfo newCulture, CultureInfo oldCulture)
        {
            // Both values are stored as given. Nothing rejects null, so handlers cannot assume
            // either culture is set.
            this.NewCulture = newCulture;
            this.OldCulture = oldCulture;
        }

        /// <summary>
        /// Gets the new culture.
        /// </summary>
        public CultureInfo NewCulture { get; private set; }

        /// <summary>
        /// Gets the old culture.
        /// </summary>
        public CultureInfo OldCulture { get; private set; }
    }
}
