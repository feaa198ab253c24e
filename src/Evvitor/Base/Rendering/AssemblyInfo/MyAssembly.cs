using System;
using System.Reflection;

namespace Evvitor.Base.Rendering.AssemblyInfo
{
    /// <summary>
    /// Hilfsbibliothek für Zugriffe auf AssemblyAttributes.
    /// </summary>
    public static class MyAssembly
    {
		private static Assembly _assembly = Assembly.GetExecutingAssembly();
		private static string _productName = null;
		private static string _title = null;

        /// <summary>
        /// Liefert den Vollqualifizierten Namen der Assembly.
        /// </summary>
        public static string AssemblyFullName
		{ 
			get { return _assembly.FullName; }
		}

		/// <summary>
		/// Liefert den Namen der Assembly.
		/// </summary>
		public static string AssemblyName
		{
			get { return _assembly.GetName().Name; }
		}

		/// <summary>
		/// Liefert den Produktnamen der Assembly.
		/// </summary>
		public static string AssemblyProduct
		{ 
			get 
			{
				// The cache is tested with IsNullOrEmpty, so a missing attribute, cached as empty,
				// is looked up again on each call.
				if (!(string.IsNullOrEmpty(_productName)))
					return _productName;

				AssemblyProductAttribute assProductAttribute = GetAttribute<AssemblyProductAttribute>();
				if (assProductAttribute == null)
                    _productName = string.Empty;
                else
                    _productName = assProductAttribute.Product;

				return _productName;
			}
		}

		/// <summary>
		/// Liefert den Assemblytitel.
		/// </summary>
		public static string AssemblyTitle
		{
			get 
			{
                if (!(string.IsNullOrEmpty(_title)))
                    return _title;

                // Like AssemblyProduct, a missing title is cached as empty and looked up again on
                // every call.
                AssemblyTitleAttribute assTitleAttribute = GetAttribute<AssemblyTitleAttribute>();

                if (assTitleAttribute == null)
                    _title = string.Empty;
                else
                    _title = assTitleAttribute.Title;

                return _title;			
			}
		}
        
		/// <summary>
		/// Liefert die angeforderten Attribute der Assembly.
		/// </summary>
		private static T GetAttribute<T>() where T : Attribute
		{
			// Inherited attributes are included; with several, the first one returned is taken,
			// and with none the default value, null.
			T[] attributes = (T[])_assembly.GetCustomAttributes(typeof(T), true);
			if (attributes.Length == 0)
			    return default(T);

			return attributes[0];
		}
	}
}
