/*
 * Reads values out of a filled-in Word document by matching its elements against a tree of
 * template parts built from a template. The constructor sorts template elements into plain
 * paragraph parts and nested contexts, and records variable and config declarations in the shared
 * converter as it goes. ParseInputElements then walks the template parts in order and pairs each
 * one with input elements, passing each pair to the converter's ParseElement and recursing into
 * nested contexts. IsMatch decides where a context starts in the input. A context flagged Repeat
 * is parsed again as long as the next input element matches its first part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Evvitor.Plugin.Document.Importer
{
	class ConfigurationContext
	{
		private bool _isTableContext;
		private readonly ImporterConverter _converter;
		/// <summary>
		/// Every template element this context covered, including those gathered by nested
		/// start-marker, row and cell contexts and the closing marker itself; its first entry
		/// anchors GetCount and IsMatch.
		/// </summary>
		private readonly List<OpenXmlElement> _allElements = new List<OpenXmlElement>();
		private readonly List<ConfigurationContext> _contextElements = new List<ConfigurationContext>();
		private readonly List<OpenXmlElement> _openXmlElements = new List<OpenXmlElement>();

		public ConfigurationContext(IEnumerable<OpenXmlElement> enumerable, ImporterConverter converter)
		{
			_converter = converter;
			Parts = new List<object>();
			// A list copy lets GetRange hand the remaining elements to a nested context.
			var tempInputElements = new List<OpenXmlElement>(enumerable);
			for (int i = 0; i < tempInputElements.Count; i++)
			{
				OpenXmlElement inputElement = tempInputElements[i];
				// Added before classification, so end and repeat markers are counted too, which
				// the skip count from GetCount depends on.
				_allElements.Add(inputElement);

				if (inputElement is Paragraph)
				{
					if (Regex.IsMatch(inputElement.InnerText, ImporterConverter.CONFIGPATTERN))
					{
						Match matchConfig = Regex.Match(inputElement.InnerText, ImporterConverter.CONFIGPATTERN);
						if (matchConfig.Groups["TYPE"].Value == ImporterConverter.ObjectKind.Variable.ToString())
						{
						  // Variables are only declared here with an empty value; their values
						  // come later from parsing.
						  converter._variables[matchConfig.Groups["NAME"].Value] = string.Empty;
						}
						else
						{
						  converter._config[matchConfig.Groups["NAME"].Value] = Tuple.Create(
							matchConfig.Groups["TYPE"].Value,
							matchConfig.Groups["VALUE1"].Value,
							matchConfig.Groups["VALUE2"].Value,
							matchConfig.Groups["VALUE3"].Value);
						}
					}
					else if (Regex.IsMatch(inputElement.InnerText, ImporterConverter.CONTEXTPATTERN))
					{
						Match matchContext = Regex.Match(inputElement.InnerText, ImporterConverter.CONTEXTPATTERN);
						if (matchContext.Groups["MARKER"].Value == "start")
						{
							// The nested context reads from the element after the start marker and
							// stops at its own end marker.
							var context = new ConfigurationContext(tempInputElements.GetRange(i + 1, tempInputElements.Count - i - 1), converter){ParentContext = this};

							Parts.Add(context);
							_contextElements.Add(context);
							_allElements.AddRange(context._allElements);
							// Skips what the nested context consumed: a start marker at i=3 with a
							// child holding elements 4, 5 and the end marker at 6 gives i=6, and
							// the loop moves on to 7.
							i += context.GetCount();
						}
						else if (matchContext.Groups["MARKER"].Value == "end")
						{
							return;
						}
					}
					else if (Regex.IsMatch(inputElement.InnerText, ImporterConverter.REPEATPATTERN) &&
							 Regex.Match(inputElement.InnerText, ImporterConverter.REPEATPATTERN).Groups["ENTITY"].Value ==
							 "context")
					{
						// A context-repeat marker closes this context; elements after it are not
						// read here.
						Repeat = true;
						return;
					}
					else
					{
						Parts.Add(inputElement);
						_openXmlElements.Add(inputElement);
					}
				}
				else if (inputElement is Table)
				{
					// An OpenXmlElement enumerates its children, so the table's rows become the
					// child's input; unlike the row and cell branches, nothing is added to
					// _allElements.
					var context = new ConfigurationContext(inputElement, converter){ParentContext = this};
					Parts.Add(context);
					_contextElements.Add(context);
				}
				else if (inputElement is TableRow)
				{
					// A row whose first cell holds a row-repeat marker is not a part itself; it
					// flags the preceding context part, normally the previous row, as repeating.
					OpenXmlElement keyElement = ((TableRow) inputElement).ChildElements.FirstOrDefault(element => element is TableCell);
					var match = Regex.Match(keyElement.InnerText, ImporterConverter.REPEATPATTERN);
					if (Regex.IsMatch(keyElement.InnerText, ImporterConverter.REPEATPATTERN) &&
						match.Groups["ENTITY"].Value == "row")
					{
						var lastPart = Parts.LastOrDefault();
						if (lastPart is ConfigurationContext)
						{
							((ConfigurationContext) lastPart).Repeat = true;
						}
					}
					else
					{
						var context = new ConfigurationContext(inputElement, converter){ParentContext = this};
						Parts.Add(context);
						_contextElements.Add(context);
						_allElements.AddRange(context._allElements);
					}
				}
				else if (IsCellElement(inputElement))
				{
					var context = new ConfigurationContext(inputElement, converter){ParentContext = this};
					Parts.Add(context);
					_contextElements.Add(context);
					_allElements.AddRange(context._allElements);
				}
			}
		}
		private ConfigurationContext ParentContext { get; set; }
		private List<object> Parts { get; set; }
		private bool Repeat { get; set; }

		/// <summary>
		/// Depth-first, returning the first paragraph found, or null when the subtree has none.
		/// </summary>
		private static Paragraph GetFirstInnerParagraph(OpenXmlElement inputElement)
		{
			if (inputElement is Paragraph)
				return (Paragraph)inputElement;
			
		  foreach (OpenXmlElement child in inputElement.ChildElements)
			{
				var p = GetFirstInnerParagraph(child);
				if (p != null)
					return p;
			}

			return null;
		}

		private static bool IsCellElement(OpenXmlElement e)
		{
			return e is TableCell || e is SdtCell || e is SdtContentCell;
		}

		/// <summary>
		/// Set, defref and connect instructions are executed through ParseConstant instead of being
		/// matched against input.
		/// </summary>
		private static bool IsNonReadingPattern(OpenXmlElement element)
		{
			string inputText = element.InnerText;
			return Regex.IsMatch(inputText, ImporterConverter.SETPATTERN) ||
				   Regex.IsMatch(inputText, ImporterConverter.DEFREFPATTERN) ||
				   Regex.IsMatch(inputText, ImporterConverter.CONNECTPATTERN);
		}

		/// <summary>
		/// Returns the index reached in inputElements, which callers use as the number of elements
		/// this context consumed.
		/// </summary>
		internal int ParseInputElements(List<OpenXmlElement> inputElements, WordprocessingDocument document)
		{
			var index = 0;
			do
			{
				// Set only when a non-repeating part parses an input; otherwise one input element
				// is skipped after the pass so the loop always advances.
				var parsedElement = false;
				for (int partIndex = 0; partIndex < Parts.Count; partIndex++)
				{
					var precedingPart = partIndex > 0 ? Parts[partIndex - 1] : null;
					var part = Parts[partIndex];
					var successivePart = partIndex < Parts.Count - 1 ? Parts[partIndex + 1] : null;
					
					if (part is OpenXmlElement)
					{
						var partElement = part as OpenXmlElement;
						if (IsNonReadingPattern(partElement))
						{
							_converter.ParseConstant(partElement.InnerText);
						}
						else
						{
							// A paragraph-repeat marker right after a paragraph reuses the PATTERN
							// group of that paragraph as the template for each repeated item.
							if (partElement is Paragraph &&
							Regex.IsMatch(partElement.InnerText, ImporterConverter.REPEATPATTERN) &&
							Regex.Match(partElement.InnerText, ImporterConverter.REPEATPATTERN).Groups["ENTITY"].Value == "paragraph" &&
							precedingPart is Paragraph)
							{
								Match matchPattern = Regex.Match(((Paragraph) precedingPart).InnerText, ImporterConverter.READPATTERNPATTERN);
								if (matchPattern.Groups["PATTERN"].Success)
								{
									string singlePattern = matchPattern.Groups["PATTERN"].Value;
									partElement = new Paragraph(new Run(new Text(singlePattern)));
								}
							}

							// Kept so the search can be undone if no input matches this part.
							var origIndex = index;
							var itemParsed = false;
							while (index < inputElements.Count)
							{
								var inputElement = inputElements[index];

								if (Regex.IsMatch((part as OpenXmlElement).InnerText, ImporterConverter.REPEATPATTERN) &&
									Regex
									.Match((part as OpenXmlElement).InnerText, ImporterConverter.REPEATPATTERN)
									.Groups["ENTITY"].Value == "paragraph")
								{
									
									// Repeating stops before an input element that starts the
									// following context, leaving it for that context.
									if (successivePart is ConfigurationContext && (successivePart as ConfigurationContext).IsMatch(inputElements[index]))
									{
										break;
									}
							   
									// When the following template element parses the input, it is
									// consumed here and partIndex is advanced so that part is not
									// processed again.
									if (successivePart is OpenXmlElement &&
										_converter.ParseElement(inputElements[index], successivePart as OpenXmlElement, document))
									{
										if (partIndex < Parts.Count)
											partIndex++;
										index++;
										while (inputElements.Count > index)
										{
											if (string.IsNullOrEmpty(inputElements[index].InnerText))
											{
                        if (_converter.HasImageID(inputElements[index]))
                        {
                          break;
                        }
                        index++;
                      }
                      else
                      {
                        break;
                      }
                    }
                    break;
                  }

                  // An input equal to the following literal part ends the repetition without being
                  // consumed.
                  if (successivePart is OpenXmlElement &&
                    (successivePart as OpenXmlElement).InnerText.Trim() == inputElements[index].InnerText.Trim())
                  {
                    break;
                  }

                  // Otherwise the input is read as another repeated item and the loop continues.
                  _converter.ParseElement(inputElements[index], partElement, document);
                }
                else
                {
                  // A single part takes the first input from index that parses; that input and any
                  // empty, image-free elements after it are consumed.
                  if (_converter.ParseElement(inputElements[index], partElement, document))
                  {
                    itemParsed = true;
                    parsedElement = true;
                    index++;
                    while (inputElements.Count > index)
                    {
                      if (string.IsNullOrEmpty(inputElements[index].InnerText))
                      {
                        if (_converter.HasImageID(inputElements[index]))
                        {
                          break;
                        }
                        index++;
                      }
                      else
                      {
                        break;
                      }
                    }
                    break;
                  }
                }

                // An input that did not parse is passed over, together with following empty
                // elements that carry no image.
                index++;
                while (inputElements.Count > index && string.IsNullOrEmpty(inputElements[index].InnerText) &&
                !_converter.HasImageID(inputElements[index]))
                {
                  index++;
                }
              }

              // With no parse by the end, the part counts as absent: for a part searched from
              // index 4 in 9 inputs, index returns to 4 and the next part searches from there.
              if (index == inputElements.Count && !itemParsed)
              {
                index = origIndex;
              }
            }
          }
          else if (part is ConfigurationContext)
          {
            var context = part as ConfigurationContext;

            do
            {
              int tempIndex = index;
              // Finds the first input at or after index where this nested context begins; if none
              // is found, index stays unchanged.
              while (tempIndex < inputElements.Count && !context.IsMatch(inputElements[tempIndex]))
              {
                tempIndex++;
              }

              if (tempIndex != inputElements.Count)
              {
                index = tempIndex;
                // A table, row or cell input for a context not based on a table is parsed through
                // its children, and only that one element is consumed.
                if ((inputElements[index] is Table || inputElements[index] is TableRow || IsCellElement(inputElements[index])) && !(context._allElements[0] is Table))
                {
                  context.ParseInputElements(new List<OpenXmlElement>(inputElements[index]), document);
                  index++;
                  continue;
                }

                var newList = inputElements.GetRange(index, inputElements.Count - index);
                // The nested call sees the input from the match onward, and its returned index is
                // how far it got.
                index += context.ParseInputElements(newList, document);
              }
            }
            while (context.Repeat && index < inputElements.Count && context.IsMatch(inputElements[index]));
          }
        }

        if (!parsedElement)
        {
          index++;
        }
        // Whitespace-only inputs between passes are skipped before checking whether this context
        // repeats.
        while (index < inputElements.Count && string.IsNullOrWhiteSpace(inputElements[index].InnerText))
        {
          index++;
        }
      }
      while (Repeat && inputElements.Count > index && IsMatch(inputElements[index]));

      return index;
		}

		private int GetCount()
		{
			// A context whose elements sit directly in a table counts as one element; otherwise it
			// counts everything it collected.
			if (_allElements[0].Parent is Table)
				return 1;
			return _allElements.Count;
		}

		/// <summary>
		/// Tests whether an input element can begin this context by comparing it with the first
		/// part, logging each outcome.
		/// </summary>
		private bool IsMatch(OpenXmlElement inputElement)
		{
			if (inputElement == null)
			{
				_converter.LogVerbose(";IsMatch;returns;false;input;null;");
				return false;
			}

			if (Parts.IsEmpty())
			{
				_converter.LogVerbose(";IsMatch;returns;false;input;{0};part;null;", inputElement.GetType() + ";" + inputElement.InnerText);
				return false;
			}

			bool matches = false;
			var partText = "";

			var part = Parts[0];
			if (part is OpenXmlElement)
			{
				partText = part.GetType() + ";" + ((OpenXmlElement) part).InnerText;
				if (part is Paragraph)
				{
					if (inputElement is Paragraph)
					{
						var xmlElementText = ((OpenXmlElement) part).InnerText;
						if (xmlElementText.Trim() == inputElement.InnerText.Trim())
						{
							matches = true;
						}
						else if (xmlElementText.Contains("<% ") && xmlElementText.Contains(" %>"))
						{
							// Text outside the placeholders must match literally: for "Name: <% x
							// %> end" the escaped prefix "Name: " and suffix " end" are inserted
							// into MATCHINGPATTERN.
							string matchingPattern = string.Format(ImporterConverter.MATCHINGPATTERN,
								Regex.Escape(xmlElementText.Substring(0, xmlElementText.IndexOf("<% ", StringComparison.Ordinal))),
								Regex.Escape(xmlElementText.Substring(xmlElementText.LastIndexOf(" %>", StringComparison.Ordinal) + " %>".Length)));
							matches = Regex.IsMatch(inputElement.InnerText, matchingPattern);
						}
						else
						{
							matches = false;
						}
					} // cell consisting only of a paragraph (unless empty cell == no paragraph)
					else if (IsCellElement(inputElement))
					{
						// A cell is compared through its first paragraph; a cell with no paragraph
						// gives null, which yields false.
						Paragraph paragraph = GetFirstInnerParagraph(inputElement);
						matches = IsMatch(paragraph);
					}
					else
					{
						matches = false;
					}
				}
				else if (part is Table)
				{
					if (inputElement is Table)
					{
						matches = ConverterHelper.EqualsTable((Table) part, (Table) inputElement);
					}
					else
					{
						matches = false;
					}
				}
				else
				{
					matches = false;
				}
			}
			else if (part is ConfigurationContext)
			{
				// The comparison uses the parent of this context's first element, so a context
				// built from a table's rows or a row's cells is matched as a whole table or row.
				OpenXmlElement firstElement = _allElements[0].Parent;
				partText = part.GetType() + ";" + firstElement.InnerText;
				if (firstElement is Table)
				{
					if (inputElement is Table)
					{
						matches = ConverterHelper.EqualsTable((Table) firstElement, (Table) inputElement);
					}
					else
					{
						matches = false;
					}
				}
				else if (firstElement is TableRow)
				{
					if (inputElement is TableRow)
					{
						matches = ConverterHelper.RowsEquals((TableRow) firstElement, (TableRow) inputElement);
					}
					else
					{
						matches = false;
					}
				}
				else
				{
					// For any other parent, the decision passes to the nested context's own first
					// part.
					matches = ((ConfigurationContext) part).IsMatch(inputElement);
				}
			}

			_converter.LogVerbose(";IsMatch;returns;{0};input;{1};part;{2}", matches.ToString(), inputElement.GetType() + ";" + inputElement.InnerText, partText);

			return matches;
		}
	}

}
