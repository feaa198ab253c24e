// Stands in for IWorkbook, IWorksheets, INames, IName and the document property collections of Syncfusion.XlsIO
// (see ExcelEngine.cs): the workbook model that XlsxFile reads and writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Syncfusion.XlsIO
{
    public class IWorkbook
    {
        private string _password;

        internal IWorkbook(IApplication application)
        {
            Application = application;
            Worksheets = new IWorksheets(this);
        }

        public IApplication Application { get; }

        public IWorksheets Worksheets { get; }

        public INames Names { get; } = new INames();

        public IBuiltInDocumentProperties BuiltInDocumentProperties { get; } = new IBuiltInDocumentProperties();

        public ICustomDocumentProperties CustomDocumentProperties { get; } = new ICustomDocumentProperties();

        /// <summary>Whether the workbook's structure is protected.</summary>
        public bool IsCellProtection { get; internal set; }

        /// <summary>
        /// The isProtectWindow argument is ignored in this stub, which keeps no window protection,
        /// unlike XlsIO, which also locks the workbook windows when it is true.
        /// </summary>
        public void Protect(bool isProtectWindow, bool isProtectContent, string password)
        {
            IsCellProtection = isProtectContent;
            _password = password;
        }

        public void Unprotect(string password)
        {
            if (_password != null && password != _password)
                throw new ArgumentException("The password is wrong.", nameof(password));
            IsCellProtection = false;
            _password = null;
        }

        /// <summary>Writes the workbook as an Open XML spreadsheet (XlsxFile); the legacy binary XLS format is not written.</summary>
        public void SaveAs(string fileName, ExcelSaveType saveType) => XlsxFile.Write(this, fileName);
    }

    public class IWorksheets : IEnumerable<IWorksheet>
    {
        private readonly IWorkbook _workbook;
        private readonly List<IWorksheet> _sheets = new List<IWorksheet>();

        internal IWorksheets(IWorkbook workbook)
        {
            _workbook = workbook;
        }

        public int Count => _sheets.Count;

        public IWorksheet this[int index] => _sheets[index];

        public IWorksheet this[string name] => _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public IWorksheet Create(string name)
        {
            var sheet = new IWorksheet(_workbook, name, "Sheet" + (_sheets.Count + 1));
            _sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<IWorksheet> GetEnumerator() => _sheets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class IName
    {
        private readonly INames _names;

        internal IName(INames names, string name, IRange refersToRange)
        {
            _names = names;
            Name = name;
            RefersToRange = refersToRange;
        }

        public string Name { get; }

        public IRange RefersToRange { get; set; }

        public void Delete() => _names.Remove(this);
    }

    public class INames : IEnumerable<IName>
    {
        private readonly List<IName> _names = new List<IName>();

        public IName this[string name] => _names.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => this[name] != null;

        public IName Add(string name, IRange namedRange)
        {
            var result = new IName(this, name, namedRange);
            _names.Add(result);
            return result;
        }

        internal void Remove(IName name) => _names.Remove(name);

        public IEnumerator<IName> GetEnumerator() => _names.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class IBuiltInDocumentProperties
    {
        public string Title { get; set; }

        public string Subject { get; set; }

        public string Author { get; set; }

        public string Keywords { get; set; }

        public string Comments { get; set; }

        public string Template { get; set; }

        public string LastAuthor { get; set; }

        public string RevisionNumber { get; set; }

        public string Category { get; set; }

        public string Manager { get; set; }

        public string Company { get; set; }
    }

    public class ICustomDocumentProperty
    {
        internal ICustomDocumentProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    /// <summary>The indexer adds a property of that name when there is none, so a value can be set through it.</summary>
    public class ICustomDocumentProperties : IEnumerable<ICustomDocumentProperty>
    {
        private readonly List<ICustomDocumentProperty> _properties = new List<ICustomDocumentProperty>();

        public ICustomDocumentProperty this[string name]
        {
            get
            {
                var property = _properties.FirstOrDefault(p => p.Name == name);
                if (property == null)
                {
                    property = new ICustomDocumentProperty(name);
                    _properties.Add(property);
                }
                return property;
            }
        }

        public IEnumerator<ICustomDocumentProperty> GetEnumerator() => _properties.Where(p => p.Value != null).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
