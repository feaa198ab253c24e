using System;
using System.Collections.Generic;
using Evvitor.Base.OfficeUtilities.XlFacade;


namespace Evvitor.Base.OfficeUtilities.Configuration
{
    /// <summary>
    /// A configuration class that represents all values and value groups stored in a config sheets.
    /// </summary>
    public sealed class Configuration
    {
        /// <summary>
        /// Initalize a new configuration object.
        /// </summary>
        public Configuration() : base()
        {
            this._sections = new Dictionary<String, Section>();
            this.IsNewConigurationFormat = false;
        }
        /// <summary>
        /// Determines whether the current configuration object is using the new configuration format (v2) or not (v1).
        /// </summary>
        public Boolean IsNewConigurationFormat
        {
            get; private set;
        }
        /// <summary>
        /// The name of the worksheet.
        /// </summary>
        public String Name
        {
            get; private set;
        }
        /// <summary>
        /// The count of sections.
        /// </summary>
        public int SectionCount
        {
            get { return _sections.Count; }
        }
        /// <summary>
        /// Every section name.
        /// </summary>
        public IList<String> SectionNames
        {
            // Section names come out in dictionary order, which is not guaranteed to match the
            // order in the sheet.
            get { return new List<String>(_sections.Keys).ToArray(); }
        }
        /// <summary>
        /// The sections that are used in the current profile.
        /// </summary>
        private Dictionary<String, Section> _sections;
        /// <summary>
        /// Retrieve a section object with the specified name.
        /// </summary>
        /// <param name="name">The name of the section.</param>
        /// <returns>The section object or null if it doesn't exists.</returns>
        public Section this[String name]
        { 
            get {
                Section section = null;
                this._sections.TryGetValue(name, out section);
                return section;
            }
            private set {
                this._sections[name] = value;
            }
        }
        /// <summary>
        /// Retrieve a section object with the specified name.
        /// </summary>
        /// <param name="name">The name of the section.</param>
        /// <returns>The section object or null if it doesn't exists.</returns>
        public Section GetSection(String name)
        {
            return this[name];
        }

        /// <summary>
        /// Gets a value of a section and entry.
        /// </summary>
        /// <param name="sectionName">The name of the configuration section.</param>
        /// <param name="entryName">The name of the entry.</param>
        /// <param name="valueName">The name of the config value.</param>
        public string GetValue(string sectionName, string entryName, string valueName)
        {
            Section section = GetSection(sectionName);
            if(section != null)
            {
                Entry entry = section.GetEntry(entryName);
                if(entry != null)
                {
                    return entry.GetValue(valueName);
                }
            }
            // A missing section or entry gives an empty string, the same result as a missing
            // value, so callers cannot tell the cases apart.
            return String.Empty;
        }
        /// <summary>
        /// Reads all configuration values and sections from a WorkSheet.
        /// </summary>
        /// <param name="configSheet">The given config sheet.</param>
        /// <returns>Returns whether the config sheet is valid and was read.</returns>
        public Boolean ReadConfiguration(XlWorksheet configSheet)
        {
            this.Name = configSheet.Name;

            // Reading resets the state first, so reading a second sheet replaces the sections
            // instead of merging them.
            this._sections.Clear();
            this.IsNewConigurationFormat = false;

            if (configSheet.IsValid)
            {
                Boolean parsing = false;
                Section currentSection = null;
                String[] valueNames = null;

                // Only the used row range is scanned. Rows before the "[BOF]" marker are ignored,
                // and reading stops at "[EOF]" or at the last used row.
                for (int row = configSheet.FirstUsedRowNumber; row < configSheet.FirstUsedRowNumber + configSheet.UsedRowCount; row++)
                {
                    // Column 2 holds the section or entry name, and column 3 holds either the
                    // state marker (new format) or the first value (old format).
                    String firstName = configSheet.GetCellValue(row, 2).Trim();
                    String secondName = configSheet.GetCellValue(row, 3).Trim();


                    if (parsing)
                    {
                        if (firstName == @"[EOF]") 
                        {
                            break; //Process has successfully ended.
                        } 
                        else if (firstName.StartsWith(@"[") && firstName.EndsWith(@"]"))
                        {
                            // Only the new format can disable a section, by putting "-" in column
                            // 3. A disabled section sets currentSection to null, so its rows are
                            // skipped.
                            Boolean isInactive = (this.IsNewConigurationFormat && secondName == "-");

                            if (isInactive)
                            {
                                currentSection = null;
                            }
                            else
                            {
                                String sectionName = firstName.Substring(1, firstName.Length - 2);
                                currentSection = AddSection(sectionName,isInactive);
                            }

                            List<String> names = new List<String>();

                            // Value names start in column 4 (new format) or column 3 (old format).
                            // Only the first line of each header cell is used, and reading stops
                            // at the first empty header or after 255 columns.
                            for (int col = 0; col < 255; col++)
                            {
                                String valueName = configSheet.GetCellValue(row, (this.IsNewConigurationFormat ? 4 : 3) + col).Split(new char[]{'\r', '\n'})[0].Trim();

                                if (valueName == String.Empty)
                                {
                                    break;
                                }
                                else
                                {
                                    names.Add(valueName);
                                }
                            }
                            valueNames = names.ToArray();

                        }
                        else if(firstName != String.Empty)
                        {
                            // In the new format, a row marked "-", "!" or "?" in column 3 is
                            // skipped.
                            Boolean stdRowInactive = (this.IsNewConigurationFormat && (secondName == "-" || secondName == "!" || secondName == "?"));

                            // Entry rows found before any section header, or inside a disabled
                            // section, are dropped.
                            if (currentSection != null && valueNames != null && !stdRowInactive)
                            {
                                Entry entry = currentSection.AddEntry(firstName);

                                for (int col = 0; col < valueNames.Length; col++)
                                {
                                    // Values are stored untrimmed, one per header column. A
                                    // repeated entry name overwrites the earlier values for the
                                    // same value name.
                                    String valueValue = configSheet.GetCellValue(row, (IsNewConigurationFormat ? 4 : 3) + col);
                                    entry.SetValue(valueNames[col], valueValue);
                                }
                            }
                        }

                    }
                    else
                    {
                        if (firstName == @"[BOF]")
                        {
                            // A "+" next to "[BOF]" selects the new layout, which has the state
                            // column. Any other text selects the old layout.
                            this.IsNewConigurationFormat = secondName == "+";
                            parsing = true;
                        }
                    }
                }
                // True means the sheet was valid. It is also returned when no "[BOF]" marker was
                // found and nothing was read.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads a ConfigSection object for the specified name or creates a new section if it doesn't exists.
        /// </summary>
        /// <param name="name">The name of the section</param>
        /// <returns>ConfigSection object for the specified name or a new section if it doesn't exists.</returns>
        private Section AddSection(String name, Boolean isInactive)
        {
            Section section = null;
            this._sections.TryGetValue(name, out section);
            if (section == null)
            {
                section = this[name] = new Section(name,isInactive);
            }
            return section;
        }

    }

}
