/*
 * Drops storage objects whose names start with a configured prefix. It works only on a whole
 * storage; the entity overload always throws NotSupportedException.
 */
using System;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class DropObject :
      ConverterEntry
    {
        #region Properties (1) 

        /// <summary>
        /// Placed before the "*" wildcard; a null Prefix yields just "*".
        /// </summary>
        [XmlAttribute("Prefix")]
        public string Prefix { get; set; }

        #endregion Properties 
        #region Methods (3) 

        // Public Methods (3) 

        public override bool Run(IEntity context, ConverterOptions options)
        {
            //entities may not be dropped
            throw new NotSupportedException("This operation is only supported on storage (root) level.");
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            if (context != null)
            {
                try
                {
                    context.DropObject(this.Prefix + "*");
                    return true;
                }
                catch (Exception exc)
                {
                    // Any failure is logged and reported as false rather than propagated.
                    LoggingUtility.LogException(exc);
                }
            }

            // Also reached for a null storage.
            return false;
        }
        #endregion Methods 
    }
}
