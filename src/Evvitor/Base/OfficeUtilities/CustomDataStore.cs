using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Evvitor.Base.OfficeUtilities.XlFacade;

namespace Evvitor.Base.OfficeUtilities
{
  /// <summary>
  /// Object enabling saving string data (pairs of keys and values) in the standard sheet in Excel workbooks
  /// </summary>
  public sealed class CustomDataStore
    {
    private const int KeyColumnNumber = 1;
    /// <summary>
    /// Values longer than this are split across consecutive cells in the row; Save and Load must
    /// agree on column layout. Example: a 70000-character value fills columns 2, 3 and 4 with
    /// 32766, 32766 and 4468 characters.
    /// </summary>
    private const int MaximumNumberOfUnescapedCharactersPerCell = 32766;

    /// <summary>
    /// Load and Save locate the store by this exact sheet name, so renaming it orphans data already
    /// saved in existing workbooks.
    /// </summary>
    private const string StandardSheetName = "__CustomDataStore";

    private const int ValueColumnNumber = 2;
    private Dictionary<string, string> _data;


    /// <summary>
    ///   Default constructor
    /// </summary>
    public CustomDataStore()
      {
      this._data = new Dictionary<string, string>();
      }

    #region Methods

    /// <summary>
    ///   Defining the key and getting value for key
    /// </summary>
    /// <param name="key">Key</param>
    /// <returns>Value corresponding to key</returns>
    public string this[string key]
      {
      // All public members lock on the instance, so the indexer, Clear, GetKeys, Load and Save
      // never interleave on one store.
      [MethodImpl(MethodImplOptions.Synchronized)]
      get
        {
        if (this._data.ContainsKey(key))
          {
          return this._data[key];
          }
        // A missing key reads as null rather than throwing, matching the setter where null means
        // remove.
        return null;
        }
      [MethodImpl(MethodImplOptions.Synchronized)] set
        {
        // Assigning null removes the key, so the dictionary never holds null values.
        if (value == null)
          {
          this._data.Remove(key);
          }
        else
          {
          this._data[key] = value;
          }
        }
      }


    /// <summary>
    ///   Resetting data stored in instance
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Clear()
      {
      this._data.Clear();
      }


    /// <summary>
    ///   Getting all keys present in store
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public ReadOnlyCollection<string> GetKeys()
      {
      return new ReadOnlyCollection<string>(new List<string>(this._data.Keys));
      }


    /// <summary>
    ///   Load data from workbook in unprotected OOXML Excel format
    /// </summary>
    /// <param name="unprotectedWorkbook">Unprotected OOXML Excel workbook</param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Load(XlWorkbook unprotectedWorkbook)
      {
      if (unprotectedWorkbook == null)
        {
        throw new ArgumentNullException("unprotectedWorkbook");
        }

      // Reset data set
      Clear();

      // Retrieve standard worksheet with custom data store
      XlWorksheet storeWorksheet = null;
      // A lookup failure is treated the same as a missing sheet, leaving the store empty after the
      // Clear above.
      try
        {
        storeWorksheet = unprotectedWorkbook.GetWorksheetByName(CustomDataStore.StandardSheetName);
        }
      catch
        {
        }

      // Read data from worksheet if it was found
      if (storeWorksheet != null && storeWorksheet.IsValid)
        {
        // Rows are read until the first empty key cell, so a blank key row ends loading even if
        // later rows hold data.
        for (Int32 rowNumber = 1; ; rowNumber++)
          {
          // Load key
          String key = storeWorksheet.GetCellValue(rowNumber, CustomDataStore.KeyColumnNumber);
          key = key ?? string.Empty;
          if (String.IsNullOrEmpty(key))
            {
            // Stop if key does not exist
            break;
            }

          // Read value cells
          Int32 columnNumber = CustomDataStore.ValueColumnNumber;
          StringBuilder builder = new StringBuilder();
          // Value parts are joined in column order until the first empty cell; an empty string
          // value therefore loads back as an empty string.
          for (; ; columnNumber++)
            {
            String data = storeWorksheet.GetCellValue(rowNumber, columnNumber);
            data = data ?? string.Empty;
            if (String.IsNullOrEmpty(data))
              {
              // Stop if no more cells are present
              break;
              }
            builder.Append(data);
            }
          // A key repeated on a later row overwrites the earlier value.
          this[key] = builder.ToString();
          }
        }
      }


    /// <summary>
    ///   Saving data to workbook in unprotected OOXML Excel format
    /// </summary>
    /// <param name="unprotectedWorkbook">Unprotected OOXML Excel workbook</param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Save(XlWorkbook unprotectedWorkbook)
      {
      if (unprotectedWorkbook == null)
        {
        throw new ArgumentNullException("unprotectedWorkbook");
        }

      // Retrieve standard worksheet with custom data store
      XlWorksheet storeWorksheet = null;
      try
        {
        storeWorksheet = unprotectedWorkbook.GetWorksheetByName(CustomDataStore.StandardSheetName);
        }
      catch
        {
        }

      // Remove old contents if worksheet was found
      if (storeWorksheet != null && storeWorksheet.IsValid)
        {
        // Old contents are cleared first so rows or part cells from a larger previous save do not
        // survive and get read back by Load.
        storeWorksheet.ClearContents(
          storeWorksheet.FirstUsedRowNumber,
          storeWorksheet.UsedRowCount,
          storeWorksheet.FirstUsedColumnNumber,
          storeWorksheet.UsedColumnCount);
        }
      else
        {
        storeWorksheet = unprotectedWorkbook.AddWorksheet(CustomDataStore.StandardSheetName, true);
        }

      // Save data to worksheet
      Int32 rowNumber = 1;
      // GetKeys returns a snapshot, so the loop does not enumerate the live dictionary.
      foreach (String key in GetKeys())
        {
        storeWorksheet.SetCellValue(rowNumber, CustomDataStore.KeyColumnNumber, key);

        String value = this[key];
        if (value != null)
          {
          // Always at least one part cell; an exact multiple of the limit yields an extra empty
          // trailing part. Example: 32766 characters gives 2 parts, the second of length 0.
          int numberOfPartCells = value.Length / CustomDataStore.MaximumNumberOfUnescapedCharactersPerCell + 1;
          for (Int32 i = 0; i < numberOfPartCells; i++)
            {
            Int32 partLength = value.Length - (i * CustomDataStore.MaximumNumberOfUnescapedCharactersPerCell);
            // Caps each part at the limit; only the last part may be shorter.
            partLength = (partLength < CustomDataStore.MaximumNumberOfUnescapedCharactersPerCell ?
              partLength : CustomDataStore.MaximumNumberOfUnescapedCharactersPerCell);
            storeWorksheet.SetCellValue(
              rowNumber,
              CustomDataStore.ValueColumnNumber + i,
              value.Substring(
                i * CustomDataStore.MaximumNumberOfUnescapedCharactersPerCell,
                partLength));
            }
          }

        // One row per key, in dictionary enumeration order.
        rowNumber++;
        }
      }

    #endregion
    }
}
