/*
 * Rejoins text split at a delimiter character and escapes double quotes, deciding for each
 * delimiter whether it is dropped, kept or turned into &shy;. It also reads read-only state for a
 * stored element. EvaluateReadOnlyInformation turns an origin key into a loaded entity through the
 * current web application's storage. It copies the entity's read-only context and read-only
 * collection context into an ElementReadOnlyInformation. GetReadOnlyStatus gives a nullable flag
 * from the same attribute. EvaluatePaletteRenderMode then combines the stored flags into one
 * editable-or-not answer.
 */
using System.Globalization;
using Evvitor.Base.Canvas;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    ///     Dehyphenize hyphenated webpages content that has soft hyphens marks.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        ///     Dehyphenates the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="softDehyphenization">if set to <c>true</c> [soft dehyphenization].</param>
        /// <param name="delimiter">The delimiter.</param>
        /// <returns></returns>
        public static string Dehyphenize(string input, bool softDehyphenization, char delimiter)
        {
            // The result is built by string concatenation, one segment at a time in input order.
            string result = string.Empty;

            // The first segment is copied as is. Each later segment decides whether the delimiter
            // between it and the previous segment is dropped, kept, or turned into &shy;.
            string[] delimitedValues = input.Split(delimiter);

            string newLineDelimiter = "\n";

            for (int i = 0; i < delimitedValues.Length; i++)
            {
                // Quotes are escaped before the first character is tested, so a segment starting
                // with a quote begins with '&', which is not uppercase and counts as a hyphenated
                // word.
                delimitedValues[i] = delimitedValues[i].Replace("\"", "&quot;");

                if (i > 0)
                {
                    if (delimitedValues.Length > 0)
                    {
                        // An empty segment comes from two delimiters in a row or a trailing
                        // delimiter; its delimiter is kept. For example, "a--b" with soft false
                        // gives "a-" after the empty segment, then "a-b".
                        if (delimitedValues[i].Length > 0)
                        {
                            // Anything that is not an uppercase letter counts, including digits,
                            // punctuation and '\n'. So "10-20" with soft false becomes "1020".
                            bool hyphenizedWord = (char.IsUpper(delimitedValues[i][0]) == false);
                            bool newLine = (delimitedValues[i].StartsWith(newLineDelimiter));

                            // Example with delimiter '-': "Pro-zess" gives "Prozess" when soft is
                            // false and "Pro-zess" when soft is true. "Pro-\nzess" with soft true
                            // gives "Pro&shy;zess". "A-B" always stays "A-B".
                            if (hyphenizedWord || newLine)
                            {
                                if (softDehyphenization)
                                {
                                    if (delimitedValues[i].StartsWith(newLineDelimiter))
                                    {
                                        // After the newline, a non-uppercase character turns
                                        // delimiter plus newline into &shy;. An uppercase
                                        // character, or a segment that is only "\n", keeps the
                                        // delimiter and drops the newline. Substring(1) removes
                                        // exactly the one-character "\n".
                                        if (delimitedValues[i].Length > newLineDelimiter.Length && char.IsUpper(delimitedValues[i][newLineDelimiter.Length]) == false)
                                            result += "&shy;" + delimitedValues[i].Substring(1); // substring in order to remove the \n character
                                        else
                                            result += delimiter + delimitedValues[i].Substring(1);
                                    }
                                    else
                                    {
                                        result += delimiter + delimitedValues[i];
                                    }
                                }
                                else
                                {
                                    // In non-soft mode only the delimiter is dropped, so a leading
                                    // newline stays: "Pro-\nzess" becomes "Pro\nzess".
                                    result += delimitedValues[i];
                                }
                            }
                            else
                            {
                                // An uppercase start marks a real compound, so the delimiter is
                                // kept.
                                result += delimiter + delimitedValues[i];
                            }
                        }
                        else
                        {
                            result += delimiter + delimitedValues[i];
                        }
                    }
                    else
                    {
                        result += delimiter + delimitedValues[i];
                    }
                }
                else
                {
                    // The first segment never gets a delimiter in front; an empty input yields one
                    // empty segment and returns "".
                    result += delimitedValues[i];
                }
            }
            return result;
        }

        public static ElementReadOnlyInformation EvaluateReadOnlyInformation(ReadOnlyContext mainContext, string id)
        {
            // A null or whitespace id fails here, before storage is touched.
            if (string.IsNullOrWhiteSpace(id))
                throw new Evvitor.Base.Framework.Exceptions.ParameterException("id", "EvaluateReadOnlyInformation");

            var information = new ElementReadOnlyInformation();

            // With no key found, the defaults are returned with only CurrentMainContext filled in;
            // an object that is not an IEntity gives the same result.
            var key = WebApplication.Current.StorageContext.Storage.GetPrimaryKeyByOriginKey(id);

            if (key != null)
            {
                IStorable s = key.Load();

                if (s is IEntity)
                {
                    IEntity e = (IEntity)s;
                    
                    // Checks if current entity is in read-only mode
                    var readOnlyContext = StorageUtility.GetAttributeValue<ReadOnlyContext>(e, "application/x-attribute.readonly-context", CultureInfo.InvariantCulture);

                    // If the current entity has already been locked, return information accordingly.
                    if (readOnlyContext == ReadOnlyContext.All || readOnlyContext == mainContext)
                        information.CurrentIsReadOnlyStatus = true;
                    else
                        information.CurrentIsReadOnlyStatus = false;

                    // The raw attribute value is kept so EvaluatePaletteRenderMode can compare it
                    // with CurrentMainContext again.
                    information.ReadOnlyContext = readOnlyContext;

                    var readOnlyCollectionContext = StorageUtility.GetReadOnlyCollectionContext(e);

                    // mainContext is mapped to ReadOnlyCollectionContext by member name.
                    // Enum.Parse throws ArgumentException if that enum has no member of the same
                    // name.
                    if (readOnlyCollectionContext == (ReadOnlyCollectionContext)System.Enum.Parse(typeof(ReadOnlyCollectionContext), mainContext.ToString()) ||
                        readOnlyCollectionContext == ReadOnlyCollectionContext.All)
                    {
                        information.IsReadOnlyCollection = true;
                    }
                    else
                    {
                        information.IsReadOnlyCollection = false;
                    }
                }
            }

            // This is set on every path, including when no entity was found.
            information.CurrentMainContext = mainContext;

            return information;
        }

        public static bool? GetReadOnlyStatus(string id)
        {
            bool? modelElementIsReadOnly = null;

            // Only null or empty ids return null here; a whitespace id still goes to the lookup,
            // unlike EvaluateReadOnlyInformation, which throws for it.
            if(!string.IsNullOrEmpty(id))
            {
                var key = WebApplication.Current.StorageContext.Storage.GetPrimaryKeyByOriginKey(id);
                // e is null when no key is found or the loaded object is not an IEntity, and it is
                // still passed on.
                var e = key?.Load() as IEntity;

                // This asks whether the readonly-context attribute holds one of All or Diagram.
                modelElementIsReadOnly = StorageUtility.IsAttributeValueIn<ReadOnlyContext>(e, "application/x-attribute.readonly-context",
                        CultureInfo.InvariantCulture, ReadOnlyContext.All, ReadOnlyContext.Diagram);
            }

            return modelElementIsReadOnly;
        }
        /// <summary>
        /// Holds the read-only state of one element; the constructor starts every flag at false and
        /// both contexts at None.
        /// </summary>
        public class ElementReadOnlyInformation
        {
            public ElementReadOnlyInformation()
            {
                IsReadOnly = false;
                IsReadOnlyCollection = false;
                CurrentMainContext = ReadOnlyContext.None;
                ReadOnlyContext = ReadOnlyContext.None;
                CurrentIsReadOnlyStatus = false;
            }

            public bool CurrentIsReadOnlyStatus { get; set; }

            public ReadOnlyContext CurrentMainContext { get; set; }

            /// <summary>
            /// This is derived on each read from CurrentMainContext and is not stored.
            /// </summary>
            public bool IsCreationFromDiagramContext => CurrentMainContext == ReadOnlyContext.Diagram;

            /// <summary>
            /// EvaluateReadOnlyInformation never sets this, so it stays false unless a caller sets
            /// it.
            /// </summary>
            public bool IsReadOnly { get; set; }

            public bool IsReadOnlyCollection { get; set; }

            public ReadOnlyContext ReadOnlyContext { get; set; }

            /// <summary>
            /// Outside editing mode the result is always false. In editing mode it starts true and
            /// any read-only flag or matching context clears it. In Diagram context the answer is
            /// then replaced by !CurrentIsReadOnlyStatus, so the other flags no longer count there.
            /// </summary>
            public bool EvaluatePaletteRenderMode(bool isInEditingMode)
            {
                bool isInEditableMode = true;

                if (isInEditingMode)
                {
                    if (this != null)
                    {
                        if (IsReadOnly)
                        {
                            isInEditableMode = false;
                        }

                        if (IsReadOnlyCollection)
                        {
                            isInEditableMode = false;
                        }

                        // Both contexts default to None, so a fresh instance evaluated in editing
                        // mode is not editable, because None equals None.
                        if (ReadOnlyContext == CurrentMainContext || ReadOnlyContext == ReadOnlyContext.All)
                        {
                            isInEditableMode = false;
                        }


                        if (CurrentMainContext == ReadOnlyContext.Diagram)
                        {

                            // Example: in Diagram context with IsReadOnlyCollection true and
                            // CurrentIsReadOnlyStatus false, the result is true.
                            isInEditableMode = !CurrentIsReadOnlyStatus;
                        }
                    }
                }
                else
                {
                    isInEditableMode = false;   
                }

                return isInEditableMode;
            }
        }
    }
}
