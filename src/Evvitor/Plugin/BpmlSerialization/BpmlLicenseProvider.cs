/*
 * Grants a BpmlLicense, holding the key saved in the license context, only when the context and
 * type are given, the instance is of that type and the type is exactly BpmlExporter. The lookup
 * error, if any, is caught. When no license results and allowExceptions is true, a
 * LicenseException is thrown that wraps the caught error's message, or a plain one when there was
 * none. Otherwise null is returned.
 */
using Evvitor.Base.Framework;
using System;
using System.ComponentModel;
using System.Reflection;

namespace Evvitor.Plugin.BpmlSerialization
{
    internal class BpmlLicenseProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            BpmlLicense result = null;
            Exception ex = null;
            try
            {
                if (context != null && type != null && type.IsInstanceOfType(instance))
                {
                    string savedLicenseKey = context.GetSavedLicenseKey(type, null);
                    if (type == typeof(BpmlExporter))
                    {
                        result = new BpmlLicense(savedLicenseKey);
                    }
                }
            }
            catch (Exception ex2)
            {
                ex = ex2;
            }
            if (allowExceptions && result == null)
            {
                if (ex != null)
                {
                    throw new LicenseException(type, instance, ex.Message, ex);
                }
                throw new LicenseException(type, instance);
            }
            else
            {
                return result;
            }
        }
    }
}
