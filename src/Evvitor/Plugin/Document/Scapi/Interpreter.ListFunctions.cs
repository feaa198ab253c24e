/*
 * Built-in functions for the script interpreter, each taking the already evaluated arguments as an
 * object array and returning a value or nothing. Each function first checks its argument count and
 * throws ArgumentException tagged with its own name when the count is wrong. The functions fall
 * into four groups: comparisons routed through CompareIntern, list helpers over ArrayList, string
 * helpers, and builders of RTF fragments wrapped in Pre (links, breaks and table rows). A table
 * row flows through three of them: __rowcreate makes a row list whose first entry defines the row
 * and whose last closes it, __columnbackground edits entries inside it, and __rowwrite turns it
 * into one RTF block. Counts and sums come back as float, while truth values come back as bool.
 */
namespace Evvitor.Plugin.Document.Scapi
{
#region

using System;
using System.Collections;
using System.Linq;

#endregion

public sealed partial class Interpreter
{
	#region __columnbackground
	
	/// <summary>
	/// Adds the RTF cell background control word, e.g. a color index of 3 gives the prefix
	/// \clcbpat3, in front of the entry REVERSE_INDEX_FOR_CELLCONTENTFORMAT places from the end of
	/// the row list. The row is changed in place and the same instance is returned, so callers may
	/// chain it or ignore the result.
	/// </summary>
	private static object __columnbackground(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (columnbackground)");
		}			
		
		ArrayList row = parameterValues[0] as ArrayList;
		if(row == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (columnbackground)");
		}

		// Convert.ToInt32 rounds fractional script numbers to the nearest even integer, so 2.5
		// becomes 2.
		int columnbackground = System.Convert.ToInt32(parameterValues[1]);
		// A row with no more entries than the offset has no entry at that position, so it is
		// returned unchanged instead of indexing before the start.
		if(row.Count > REVERSE_INDEX_FOR_CELLCONTENTFORMAT)
		{
		    row[row.Count - REVERSE_INDEX_FOR_CELLCONTENTFORMAT] = "\\clcbpat" + columnbackground + row[row.Count - REVERSE_INDEX_FOR_CELLCONTENTFORMAT];
		}

		return row;
	}
	
	#endregion __columnbackground
	
	#region __equals
	
	private static object __equals(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (equals)");
		}			
		
		// Arguments that do not implement IComparable reach CompareIntern as null, so the outcome
		// for such values depends entirely on how CompareIntern orders nulls.
		return CompareIntern(parameterValues[0] as System.IComparable, parameterValues[1] as System.IComparable) == 0;
	}
	
	#endregion __equals  
	
	#region __externallink
	
	/// <summary>
	/// Builds an RTF HYPERLINK field whose instruction part holds the escaped target and whose
	/// result part holds the visible, escaped text.
	/// </summary>
	private static object __externallink(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (externallink)");
		}
		
		string link = parameterValues[0].ToString();
	    string text = parameterValues[1].ToString();
	    // An empty caption falls back to the link itself, so the field never renders as invisible
	    // text when a target exists.
	    if(string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(link))
	    {
	        text = link;
	    }
	    // A link that already contains a percent-escaped byte such as %20 is taken as encoded and
	    // left alone; escaping it again would turn %20 into %2520.
	    if(!System.Text.RegularExpressions.Regex.IsMatch(link, "%[0-9a-fA-F]{2}"))
	    {
	        link = System.Uri.EscapeUriString(link);
	    }
		
		return new Pre("{\\field{\\*\\fldinst { HYPERLINK \"" + RtfEscapeLink(link) + "\"}}{\\fldrslt " + RtfEscape(text) + "}}");
	}
	
	#endregion __externallink
	
	#region __ge
	
	private static object __ge(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (ge)");
		}			
		
		// Same comparison as __equals, true when the first argument sorts after or equal to the
		// second.
		return (CompareIntern(parameterValues[0] as System.IComparable, parameterValues[1] as System.IComparable) >= 0);
	}
	
	#endregion __ge
	
	#region __getvalueordefault
	
	/// <summary>
	/// Returns the second argument when the first counts as empty, otherwise the first: null, an
	/// empty string, and a value type whose IsEmpty property reads true all count as empty. The
	/// test matches __nullorempty case for case.
	/// </summary>
	private static object __getvalueordefault(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (__getvalueordefault)");
		}			
		
		if(parameterValues[0] == null)
		{
			return parameterValues[1];
		}
		else if(parameterValues[0] is System.ValueType)
		{
			System.Reflection.PropertyInfo empty = parameterValues[0].GetType().GetProperty("IsEmpty");
			if(empty != null)
			{
				// The getter result is boxed, so it goes through Convert.ToBoolean instead of a
				// cast.
				if(System.Convert.ToBoolean(empty.GetGetMethod().Invoke(parameterValues[0], null)))
				{
					return parameterValues[1];
				}
				else
				{
					return parameterValues[0];
				}
			}
		}
		else if(parameterValues[0] is string)
		{
			if(string.IsNullOrEmpty(parameterValues[0] as string))
			{
				return parameterValues[1];
			}
			else
			{
				return parameterValues[0];
			}
		}
		// Reached for non-empty reference types, including an empty ArrayList, and for value types
		// lacking IsEmpty.
		return parameterValues[0];
	}
	
	#endregion __getvalueordefault
	
	#region __gt
	
	private static object __gt(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__gt".Substring(2)) + ")");
		}			
		
		// True only when CompareIntern reports the first argument strictly greater.
		return (CompareIntern(parameterValues[0] as System.IComparable, parameterValues[1] as System.IComparable) > 0);
	}
	
	#endregion __gt
	
	#region __imagerendererdelegate
	
	/// <summary>
	/// Creates a delegate of the type named by the first argument, bound to the method named by the
	/// third argument on the type named by the second. Type.GetType needs assembly-qualified names
	/// for types outside the calling assembly and the core library; when either type name does not
	/// resolve the result is null.
	/// </summary>
	private static object __imagerendererdelegate(object[] parameterValues)
	{
		if(parameterValues.Length != 3)
		{
			throw new System.ArgumentException("The number of arguments must be 3. (imagerendererdelegate)");
		}
		
		string type = parameterValues[0].ToString();
		string className = parameterValues[1].ToString();
		string methodName = parameterValues[2].ToString();

		System.Type deligateType = System.Type.GetType(type);
		System.Type clazzType = System.Type.GetType(className);
		if(deligateType != null && clazzType != null)
		{
		    // The lookup includes static and instance public methods; an overloaded name makes
		    // GetMethod throw AmbiguousMatchException, and an unknown name leaves method null,
		    // which CreateDelegate rejects with an exception.
		    System.Reflection.MethodInfo method = clazzType.GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance); 
			return System.Delegate.CreateDelegate(deligateType, null, method);
		}

		return null;
	}
	
	#endregion __imagerendererdelegate
	
	#region __intadd
	
	/// <summary>
	/// Adds one or two numbers as ints and returns the sum as float; with one argument the second
	/// term is 0. For example intadd(2.5, 1) rounds 2.5 to 2 and returns 3.
	/// </summary>
	private static object __intadd(object[] parameterValues)
	{
		if(parameterValues.Length < 1 || parameterValues.Length > 2)
		{
			throw new System.ArgumentException("The number of arguments must be 1 or 2. (intadd)");
		}			
		
		return System.Convert.ToSingle((System.Convert.ToInt32(parameterValues[0]) + System.Convert.ToInt32(parameterValues.Length > 1 ? parameterValues[1] : 0)));
	}
	
	#endregion __intadd   
	
	#region __le
	
	/// <summary>
	/// True when the first argument sorts before or equal to the second.
	/// </summary>
	private static object __le(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (le)");
		}			
		
		return (CompareIntern(parameterValues[0] as System.IComparable, parameterValues[1] as System.IComparable) <= 0);
	}
	
	#endregion __le
	
	#region __length
	
	/// <summary>
	/// Reads a Length property first and a Count property second, so strings and arrays use Length
	/// and ArrayList uses Count; "abc" gives 3. Null or an object with neither property gives 0.
	/// </summary>
	private static object __length(object[] parameterValues)
	{
		if(parameterValues.Length != 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (" + ("__length".Substring(2)) + ")");
		}			
		
		if(parameterValues[0] != null)
		{
			System.Reflection.PropertyInfo pi = parameterValues[0].GetType().GetProperty("Length");
			if(pi == null)
			{
				pi = parameterValues[0].GetType().GetProperty("Count");
			}
			if(pi != null)
			{
				// The property value is converted to float to match the numeric type of other
				// script results.
				return System.Convert.ToSingle(pi.GetGetMethod().Invoke(parameterValues[0], null));
			}
		}

		return 0f;
	}
	
	#endregion __length  
	
	#region __linebreak
	
	/// <summary>
	/// Returns the paragraph break RtfParagraph wrapped in Pre.
	/// </summary>
	private static object __linebreak(object[] parameterValues)
	{
		if(parameterValues.Length != 0)
		{
			throw new System.ArgumentException("The number of arguments must be 0. (" + ("__linebreak".Substring(2)) + ")");
		}			
		
		return new Pre(RtfParagraph);
	}
	
	#endregion __linebreak   
	
	#region __listadd
	
	/// <summary>
	/// Appends the second argument to the list in place; duplicates and null are accepted and
	/// nothing is returned.
	/// </summary>
	private static void __listadd(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listadd".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listadd".Substring(2)) + ")");
		}
		list.Add(parameterValues[1]);
	}
	
	#endregion __listadd    
	
	#region __listaddunique
	
	/// <summary>
	/// Appends only when ArrayList.Contains, which uses Equals, finds no match; a boxed int 1 does
	/// not equal a boxed float 1, so both would be added.
	/// </summary>
	private static void __listaddunique(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listaddunique".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listaddunique".Substring(2)) + ")");
		}
		if(!list.Contains(parameterValues[1]))
		{
			list.Add(parameterValues[1]);
		}
	}
	
	#endregion __listaddunique    
	
	#region __listcomparer
	
	/// <summary>
	/// Wraps the given IComparer in a ListComparer, giving a comparer object that scripts can pass
	/// to __listsort.
	/// </summary>
	private static object __listcomparer(object[] parameterValues)
	{
		if(parameterValues.Length != 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (__listcomparer)");
		}			
		
		System.Collections.IComparer icmp = parameterValues[0] as System.Collections.IComparer;
		if(icmp == null)
		{
			throw new System.ArgumentException("First parameter is null can't be converted to IComparer. (" + ("__listcomparer".Substring(2)) + ")");
		}
		return new ListComparer(icmp);
	}
	
	#endregion __listcomparer   
	
	#region __listcontains
	
	/// <summary>
	/// Membership test using Equals, with the same type sensitivity as __listaddunique.
	/// </summary>
	private static object __listcontains(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (__listcontains)");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listcontains".Substring(2)) + ")");
		}
		if(list.Contains(parameterValues[1]))
		{
			return true;
		}
		return false;
	}

	#endregion __listcontains
	
	#region __listcount
	
	/// <summary>
	/// Returns the element count as float, like __length.
	/// </summary>
	private static object __listcount(object[] parameterValues)
	{
		if(parameterValues.Length != 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (" + ("__listcount".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listcount".Substring(2)) + ")");
		}
		return System.Convert.ToSingle(list.Count);
	}
	
	#endregion __listcount   
	
	#region __listcreate
	
	/// <summary>
	/// Puts every argument, in order, into a new list; there is no count check, so zero arguments
	/// give an empty list, and list arguments are stored as nested lists, not flattened.
	/// </summary>
	private static object __listcreate(object[] parameterValues)
	{
		ArrayList result = new ArrayList();
		foreach(object parameter in parameterValues)
		{
			result.Add(parameter);
		}
		return result;
	}
	
	#endregion __listcreate   
	
	#region __listelement
	
	/// <summary>
	/// Returns the element at the index; an index outside the list makes the ArrayList indexer
	/// throw ArgumentOutOfRangeException.
	/// </summary>
	private static object __listelement(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listelement".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listelement".Substring(2)) + ")");
		}
		
		int index = System.Convert.ToInt32(parameterValues[1]);
		return list[index];
	}
	
	#endregion __listelement    
	
	#region __listelementtry
	
	/// <summary>
	/// Tolerant form of __listelement: an index below 0 or past the end returns null instead of
	/// throwing.
	/// </summary>
	private static object __listelementtry(object[] parameterValues)
	{
		if(parameterValues.Length < 2 || parameterValues.Length > 3)
		{
			throw new System.ArgumentException("The number of arguments must be 2 or 3. (" + ("__listelementtry".Substring(2)) + ")");
		}			
		
		// The optional third argument only affects a first argument that is not an ArrayList: true
		// returns null, false or absent throws.
		bool fail = parameterValues.Length > 2 && System.Convert.ToBoolean(parameterValues[2]);
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			if(fail)
			{
				return null;
			}
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listelementtry".Substring(2)) + ")");
		}
		
		int index = System.Convert.ToInt32(parameterValues[1]);
		if(index >= 0 && list.Count > index)
		{
			return list[index];
		}
		else
		{
			return null;
		}
	}
	
	#endregion __listelementtry    
	
	#region __listempty
	
	/// <summary>
	/// True only for a list with zero elements; a non-list argument throws instead of counting as
	/// empty.
	/// </summary>
	private static object __listempty(object[] parameterValues)
	{
		if(parameterValues.Length != 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (" + ("__listempty".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listempty".Substring(2)) + ")");
		}
		
		return list.Count == 0;
	}
	
	#endregion __listempty    
	
	#region __listfilter
	
	/// <summary>
	/// Builds a new list of the entries for which the predicate returns true, in their original
	/// order, leaving the source list unchanged.
	/// </summary>
	private static object __listfilter(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (__listfilter)");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (__listfilter)");
		}
		
		Predicate<object> predicate = parameterValues[1] as Predicate<object>;
		ArrayList result = new ArrayList();
		
		foreach(object entry in list)
		{
		    if(predicate.Invoke(entry))
		    {
		        result.Add(entry);
		    }
		}
		
		return result;
	}
	
	#endregion __listfilter    
	
	#region __listindex
	
	/// <summary>
	/// Returns the position of the first entry equal to the value as an int, not a float, and -1
	/// when none matches.
	/// </summary>
	private static object __listindex(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listindex".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listindex".Substring(2)) + ")");
		}
		return list.IndexOf(parameterValues[1]);
	}
	
	#endregion __listindex

	#region __listmerge
	
	/// <summary>
	/// Returns a new list holding the first list's entries followed by the second's; neither input
	/// is changed, though both share their element objects with the result.
	/// </summary>
	private static object __listmerge(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listmerge".Substring(2)) + ")");
		}			

		ArrayList list1 = parameterValues[0] as ArrayList;
		if(list1 == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listmerge".Substring(2)) + ")");
		}
		ArrayList list2 = parameterValues[1] as ArrayList;
		if(list2 == null)
		{
			throw new System.ArgumentException("Second parameter is null or can't be converted to ArrayList. (" + ("__listmerge".Substring(2)) + ")");
		}
		
		ArrayList result = new ArrayList(list1);
		result.AddRange(list2);
		return result;
	}
	
	#endregion __listmerge
	
	#region __listremove
	
	/// <summary>
	/// Removes the entry at the index in place; an index outside the list is ignored without error.
	/// </summary>
	private static void __listremove(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listremove".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listremove".Substring(2)) + ")");
		}
		
		int index = System.Convert.ToInt32(parameterValues[1]);
		if(index >= 0 && list.Count > index)
		{
		    list.RemoveAt(index);
		}
	}
	
	#endregion __listremove    
	
	#region __listreorg_tuplelist
	
	/// <summary>
	/// Groups a list of sublists by the entry at matchOnSubListIndex and turns each group into one
	/// tuple list of tupleDimension slots. The key slot holds the group key; each other slot holds
	/// all group members' entries at that position, with entries that are ArrayLists expanded into
	/// their elements. For example [[k,a,b],[k,c,d],[m,e,f]] with index 0 and dimension 3 gives
	/// [[k,[a,c],[b,d]],[m,[e],[f]]], with groups in order of first appearance.
	/// </summary>
	private static object __listreorg_tuplelist(object[] parameterValues)
	{
		if(parameterValues.Length != 3)
		{
			throw new System.ArgumentException("The number of arguments must be 3. (" + ("__listreorg_tuplelist".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listreorg_tuplelist".Substring(2)) + ")");
		}

		int matchOnSubListIndex = System.Convert.ToInt32(parameterValues[1]);
		int tupleDimension = System.Convert.ToInt32(parameterValues[2]);
		
		ArrayList result = new ArrayList(
			    Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility.AsEnumerable<ArrayList>(list).GroupBy(
			        (ArrayList subList) => subList[matchOnSubListIndex])
			            .Select((System.Linq.IGrouping<object, ArrayList> grouping) =>
			        	    {
						        // The tuple is pre-filled with tupleDimension nulls so slots can
						        // be set by index.
						        System.Collections.ArrayList tuple = new ArrayList(new object[tupleDimension]);
						        for(int dimension = 0; dimension < tupleDimension; dimension++)
						        {
						            if(dimension == matchOnSubListIndex)
						            {
						                tuple[dimension] = grouping.Key;
						            }
						            else
						            {
						                // Skip(dimension).Take(1) yields nothing for a sublist
						                // shorter than dimension + 1, so such members add nothing
						                // to the slot. The closing ToList evaluates at once while
						                // dimension still holds this iteration's value; deferred
						                // evaluation would see the loop variable after the loop
						                // ended.
						                tuple[dimension] = new ArrayList(grouping.SelectMany((ArrayList subList) =>
						                                                                                            Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility.AsEnumerable<object>(subList).Skip(dimension).Take(1))
						                                .SelectMany((object subListEntry) =>
						                                                subListEntry is ArrayList
											                                ? Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility.AsEnumerable<object>((ArrayList)subListEntry)
											                                : Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility.YieldThis<object>(subListEntry)).ToList());
						            }
						        }
						        return tuple;
						    }).ToList());
		return result;
	}
	
	#endregion __listreorg_tuplelist    
	
	#region __listsettry
	
	/// <summary>
	/// Overwrites the entry at the index with the third argument in place; an index outside the
	/// list is ignored, so this never grows the list.
	/// </summary>
	private static void __listsettry(object[] parameterValues)
	{
		if(parameterValues.Length != 3)
		{
			throw new System.ArgumentException("The number of arguments must be 3. (" + ("__listsettry".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listsettry".Substring(2)) + ")");
		}
		
		int index = System.Convert.ToInt32(parameterValues[1]);
		if(index >= 0 && list.Count > index)
		{
		    list[index] = parameterValues[2];
		}
	}
	
	#endregion __listsettry   
	
	#region __listsort
	
	/// <summary>
	/// Sorts the list in place with the given comparer; ArrayList.Sort is not stable, so entries
	/// that compare equal may change order.
	/// </summary>
	private static void __listsort(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listsort".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listsort".Substring(2)) + ")");
		}
		System.Collections.IComparer comparer = parameterValues[1] as System.Collections.IComparer;
		if(comparer == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to IComparer. (" + ("__listsort".Substring(2)) + ")");
		}
		list.Sort(comparer);
	}
	
	#endregion __listsort    
	
	#region __listspartition
	
	/// <summary>
	/// Splits the list into consecutive chunks of the given size plus one shorter trailing chunk
	/// for any remainder. For example 7 entries with size 3 give chunks of 3, 3 and 1.
	/// </summary>
	private static object __listspartition(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listspartition".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listspartition".Substring(2)) + ")");
		}

		int partition = System.Convert.ToInt32(parameterValues[1]);
		ArrayList result = new ArrayList();
		int i;
		for(i = 0; i < list.Count / partition; i++)
		{
			// GetRange returns views onto the source list, not copies.
			result.Add(list.GetRange(i * partition, partition));
		}
		// After the loop i equals Count / partition; here 2 * 3 = 6 < 7, so entry 6 becomes the
		// last chunk.
		if(i * partition < list.Count)
		{
			result.Add(list.GetRange(i * partition, list.Count - i * partition));
		}

		return result;
	}
	
	#endregion __listspartition    
	
	#region __listsplice
	
	/// <summary>
	/// Pairs the two lists position by position into two-entry lists, padding the shorter side with
	/// null; a non-list argument counts as empty. For example [a,b,c] and [x] give
	/// [[a,x],[b,null],[c,null]].
	/// </summary>
	private static object __listsplice(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__listsplice".Substring(2)) + ")");
		}			

		ArrayList list1 = parameterValues[0] as ArrayList;
		if(list1 == null)
		{
			list1 = new ArrayList();
		}
		ArrayList list2 = parameterValues[1] as ArrayList;
		if(list2 == null)
		{
			list2 = new ArrayList();
		}
		
		int maxIndex = Math.Max(list1.Count, list2.Count);
		ArrayList result = new ArrayList(maxIndex);
		for(int index = 0; index < maxIndex; index++)
		{
			result.Add(new ArrayList(new object[]
		                         {
		                             list1.Count > index ? list1[index] : null,
		                             list2.Count > index ? list2[index] : null
		                         }));
		}
		return result;
	}
	
	#endregion __listsplice
	
	#region __listunique
	
	/// <summary>
	/// Removes duplicates in place, keeping the first occurrence of each entry in its original
	/// order; [a,b,a,c,b] becomes [a,b,c].
	/// </summary>
	private static void __listunique(object[] parameterValues)
	{
		if(parameterValues.Length != 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (" + ("__listunique".Substring(2)) + ")");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (" + ("__listunique".Substring(2)) + ")");
		}
		
		// A copy is taken first because the list itself is cleared and refilled; each check uses
		// Contains, so the work grows with the square of the length.
		ArrayList origList = new ArrayList(list);
		list.Clear(); 
		foreach(object entry in origList)
		{
            if (!list.Contains(entry))
            {
                list.Add(entry);
            }
		}
	}
	
	#endregion __listunique   
	
	#region __lt
	
	private static object __lt(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (" + ("__lt".Substring(2)) + ")");
		}			
		
		// True only when CompareIntern reports the first argument strictly smaller.
		return (CompareIntern(parameterValues[0] as System.IComparable, parameterValues[1] as System.IComparable) < 0);
	}
	
	#endregion __lt
	
	#region __not
	
	/// <summary>
	/// Negates a real bool only; other values, including the string "true", throw instead of being
	/// converted.
	/// </summary>
	private static object __not(object[] parameterValues)
	{
		if(parameterValues.Length != 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (" + ("__not".Substring(2)) + ")");
		}			
		if(parameterValues[0] is bool)
		{
			return !System.Convert.ToBoolean(parameterValues[0]);
		}
		else
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to Boolean.  (" + ("__not".Substring(2)) + ")");
		}
	}
	
	#endregion __not
	
	#region __nullorempty
	
	/// <summary>
	/// Returns true for null, an empty string, or a value type whose IsEmpty property reads true,
	/// and false for everything else, including value types without IsEmpty and empty lists.
	/// </summary>
	private static object __nullorempty(object[] parameterValues)
	{
		if(parameterValues.Length != 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (" + ("__nullorempty".Substring(2)) + ")");
		}			
		
		if(parameterValues[0] == null)
		{
			return true;
		}
		else if(parameterValues[0] is System.ValueType)
		{
			System.Reflection.PropertyInfo empty = parameterValues[0].GetType().GetProperty("IsEmpty");
			if(empty != null)
			{
				// The boxed IsEmpty value is returned as it is, so a non-bool IsEmpty would pass
				// through unchanged.
				return empty.GetGetMethod().Invoke(parameterValues[0], null);
			}
		}
		else if(parameterValues[0] is string)
		{
			return string.IsNullOrEmpty(parameterValues[0] as string);
		}
		return false;
	}

	#endregion __nullorempty
	
	#region __or
	
	/// <summary>
	/// Logical OR over two or more arguments converted with Convert.ToBoolean.
	/// </summary>
	private static object __or(object[] parameterValues)
	{
		if(parameterValues.Length < 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2 or more. (" + ("__or".Substring(2)) + ")");
		}			

		bool or = System.Convert.ToBoolean(parameterValues[0]);
		for(int i = 1; i < parameterValues.Length; i++)
		{
			// The || short-circuits, so once the result is true later arguments are not converted:
			// or(true, "x") returns true, while or(false, "x") throws FormatException.
			or = or || System.Convert.ToBoolean(parameterValues[i]);
		}	
		return or;
	}
	
	#endregion __or
	
	#region __orderbysequencenumber
	
	/// <summary>
	/// Sorts the list in place by SequenceNumberComparer through __listsort and returns the same
	/// list instance.
	/// </summary>
	private static object __orderbysequencenumber(object[] parameterValues)
	{
		if(parameterValues.Length > 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (orderbysequencenumber)");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (orderbysequencenumber)");
		}
		__listsort(new object[] {list, new SequenceNumberComparer()});
		return list;
	}
	
	#endregion __orderbysequencenumber 
	
	#region __orderbyzindex
	
	/// <summary>
	/// Sorts the list in place by ZIndexComparer through __listsort and returns the same list
	/// instance.
	/// </summary>
	private static object __orderbyzindex(object[] parameterValues)
	{
		if(parameterValues.Length > 1)
		{
			throw new System.ArgumentException("The number of arguments must be 1. (orderbyzindex)");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (orderbyzindex)");
		}
		__listsort(new object[] {list, new Evvitor.Base.Framework.Storage.ZIndexComparer()});
		return list;
	}
	
	#endregion __orderbyzindex 
	
	#region __pagebreak
	
	private static object __pagebreak(object[] parameterValues)
	{
		if(parameterValues.Length != 0)
		{
			throw new System.ArgumentException("The number of arguments must be 0. (pagebreak)");
		}
		
		// RTF page break; the trailing space ends the control word so following text is not read
		// as part of it.
		return new Pre("\\page ");
	}
	
	#endregion __pagebreak
	
	#region __rowcreate
	
	/// <summary>
	/// Creates a two-entry row list: an RTF row definition and the closing \row. Optional arguments
	/// set the row height, the header-row flag, an extra \trgaph and an extra \trleft.
	/// </summary>
	private static object __rowcreate(object[] parameterValues)
	{
		if(parameterValues.Length > 4)
		{
			throw new System.ArgumentException("The number of arguments must be 0, 1, 2, 3 or 4 (rowcreate).");
		}
		
		string rrh = string.Empty;
		string trhdr = string.Empty;
		// Defaults always stay in the definition; given values are appended after them, e.g. a gap
		// of 100 yields \trgaph70\trgaph100.
		string trgaph = "\\trgaph70";
		string trleft = "\\trleft-70";
		
		if(parameterValues.Length != 0)
		{
		    int trrh = System.Convert.ToInt32(parameterValues[0]);
		    rrh += "\\trrh" + trrh;
		}
		if(parameterValues.Length > 1 && System.Convert.ToBoolean(parameterValues[1]))
		{
		    trhdr = "\\trhdr";
		}
		if(parameterValues.Length > 2)
		{
		    int gaph = System.Convert.ToInt32(parameterValues[2]);
		    trgaph += "\\trgaph" + gaph;
		}
		if (parameterValues.Length > 3)
		{
		    int left = System.Convert.ToInt32(parameterValues[3]);
		    trleft += "\\trleft" + left;
		}

		// For example rowcreate(300, true) gives "\trowd
		// \ltrrow\ts11\trgaph70\trleft-70\trrh300\trhdr" and "\row".
		return new ArrayList(new[]
		                     {
		                         ("\\trowd \\ltrrow\\ts11" + trgaph + trleft + rrh + trhdr),
		                         "\\row"
		                     });
	}
	
	#endregion __rowcreate
	
	#region __rowwrite
	
	/// <summary>
	/// Joins a row list into one RTF block: the first entry is the row definition, the last closes
	/// the row, and the entries between are split into a body and a footer. The optional second
	/// argument appends \pard to reset paragraph formatting after the row.
	/// </summary>
	private static object __rowwrite(object[] parameterValues)
	{
		if(parameterValues.Length < 1 || parameterValues.Length > 2)
		{
			throw new System.ArgumentException("The number of arguments must be 1 or 2. (rowwrite)");
		}			
		
		ArrayList row = parameterValues[0] as ArrayList;
		if(row == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to table row. (rowwrite)");
		}
		
		bool resetContext = parameterValues.Length > 1 && System.Convert.ToBoolean(parameterValues[1]);
		// Every entry must be a string; ToArray with typeof(string) throws InvalidCastException
		// for any other element.
		string[] arr = (string[])row.ToArray(typeof(string));
		System.Text.StringBuilder body= new System.Text.StringBuilder();
        System.Text.StringBuilder footer= new System.Text.StringBuilder();
        int counter = 0;
        // The counter restarts after each entry ending in \cell: in a run e0, e1, e2 where e2 ends
        // a cell, e0 starts a new body line, e1 is appended to it directly and e2 goes to the
        // footer, while a two-entry run puts both into the body.
        for(int i = 1; i < arr.Length-1; i++)
        {
            if (counter == 0)
            {
                body.Append("\n" + arr[i]);
            }
            if (counter == 1)
            {
                body.Append(arr[i]);
            }
            if (counter > 1)
            {
                footer.Append("\n" + arr[i]);
            }
            counter = counter + 1;
            if (arr[i].EndsWith("\\cell"))
            {
                counter = 0;
            }
        }
		// A row without \trhdr is emitted once as definition, body, footer and closing entry.
		if(!arr[0].Contains("\\trhdr"))
		{
		    return new Pre(arr[0] + body.ToString() + footer.ToString() + "\n"+ arr[arr.Length - 1] + (resetContext ? "\\pard" : ""));
		}
		
		// A header row emits the definition and body a second time after the footer, before the
		// closing entry.
		return new Pre(arr[0] + body.ToString() + footer.ToString() + arr[0]+ body.ToString() +  "\n" + arr[arr.Length - 1] + (resetContext ? "\\pard" : ""));
	}
	
	#endregion __rowwrite

	#region __shapessortx
	
	/// <summary>
	/// Returns a sorted copy of the shape list, leaving the input order untouched; the optional
	/// flag, true by default, is passed to ShapePositionComparer with the XFirst mode.
	/// </summary>
	private static object __shapessortx(object[] parameterValues)
	{
		if(parameterValues.Length < 1 || parameterValues.Length > 2)
		{
			throw new System.ArgumentException("The number of arguments must be 1 or 2. (shapessortx)");
		}			
		
		ArrayList shapes = parameterValues[0] as ArrayList;
		if(shapes == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (shapessortx)");
		}

		bool undefinedCompliesTop = parameterValues.Length > 1 ? System.Convert.ToBoolean(parameterValues[1]) : true;
		
		ArrayList result = new ArrayList(shapes);
		result.Sort(new ShapePositionComparer(ShapePositionComparer.CompareMode.XFirst, undefinedCompliesTop));
		return result;
	}
	
	#endregion __shapessortx

	#region __shapessortxy
	
	/// <summary>
	/// Same as __shapessortx but with the XFirstYSecond compare mode.
	/// </summary>
	private static object __shapessortxy(object[] parameterValues)
	{
		if(parameterValues.Length < 1 || parameterValues.Length > 2)
		{
			throw new System.ArgumentException("The number of arguments must be 1 or 2. (shapessortxy)");
		}			
		
		ArrayList shapes = parameterValues[0] as ArrayList;
		if(shapes == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (shapessortxy)");
		}

		bool undefinedCompliesTop = parameterValues.Length > 1 ? System.Convert.ToBoolean(parameterValues[1]) : true;
		
		ArrayList result = new ArrayList(shapes);
		result.Sort(new ShapePositionComparer(ShapePositionComparer.CompareMode.XFirstYSecond, undefinedCompliesTop));
		return result;
	}
	
	#endregion __shapessortxy

	#region __shapessorty
	
	/// <summary>
	/// Same as __shapessortx but with the YFirst compare mode.
	/// </summary>
	private static object __shapessorty(object[] parameterValues)
	{
		if(parameterValues.Length < 1 || parameterValues.Length > 2)
		{
			throw new System.ArgumentException("The number of arguments must be 1 or 2. (shapessorty)");
		}			
		
		ArrayList shapes = parameterValues[0] as ArrayList;
		if(shapes == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (shapessorty)");
		}

		bool undefinedCompliesTop = parameterValues.Length > 1 ? System.Convert.ToBoolean(parameterValues[1]) : true;
		
		ArrayList result = new ArrayList(shapes);
		result.Sort(new ShapePositionComparer(ShapePositionComparer.CompareMode.YFirst, undefinedCompliesTop));
		return result;
	}
	
	#endregion __shapessorty

	#region __shapessortyx
	
	/// <summary>
	/// Same as __shapessortx but with the YFirstXSecond compare mode.
	/// </summary>
	private static object __shapessortyx(object[] parameterValues)
	{
		if(parameterValues.Length < 1 || parameterValues.Length > 2)
		{
			throw new System.ArgumentException("The number of arguments must be 1 or 2. (shapessortyx)");
		}			
		
		ArrayList shapes = parameterValues[0] as ArrayList;
		if(shapes == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (shapessortyx)");
		}

		bool undefinedCompliesTop = parameterValues.Length > 1 ? System.Convert.ToBoolean(parameterValues[1]) : true;
		
		ArrayList result = new ArrayList(shapes);
		result.Sort(new ShapePositionComparer(ShapePositionComparer.CompareMode.YFirstXSecond, undefinedCompliesTop));
		return result;
	}
	
	#endregion __shapessortyx

	#region __stringcomparer
	
	private static object __stringcomparer(object[] parameterValues)
	{
		if(parameterValues.Length != 0)
		{
			throw new System.ArgumentException("The number of arguments must be 0. (stringcomparer)");
		}			
		
		return new StringComparer();
	}
	
	#endregion __stringcomparer    
	
	#region __stringconcat
	
	/// <summary>
	/// Concatenates two or more arguments in order; Convert.ToString turns null into an empty
	/// string, so concat("a", null, 3) gives "a3".
	/// </summary>
	private static object __stringconcat(object[] parameterValues)
	{
		if(parameterValues.Length < 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2 or more. (stringconcat)");
		}		
	
		string s = "";
		for(int i = 0; i < parameterValues.Length; i++)
		{
			s = s + System.Convert.ToString(parameterValues[i]);
		}
		return s;
	}
	
	#endregion __stringconcat
	
	#region __stringjoin
	
	/// <summary>
	/// Joins list entries with a separator, using the optional third argument before the final
	/// entry only. For example [a,b,c] with ", " and " and " gives "a, b and c"; two entries give
	/// "a and b", and an empty list gives "".
	/// </summary>
	private static object __stringjoin(object[] parameterValues)
	{
		if(parameterValues.Length < 2 || parameterValues.Length > 3)
		{
			throw new System.ArgumentException("The number of arguments must be 2 or 3. (__stringjoin)");
		}			
		
		ArrayList list = parameterValues[0] as ArrayList;
		if(list == null)
		{
			throw new System.ArgumentException("First parameter is null or can't be converted to ArrayList. (__stringjoin)");
		}
		
		System.Text.StringBuilder resultBuilder = new System.Text.StringBuilder();

		string separator = System.Convert.ToString(parameterValues[1]);
		// A null third argument falls back to the normal separator.
		string lastSeparator = (parameterValues.Length > 2 && parameterValues[2] != null) ? System.Convert.ToString(parameterValues[2]) : separator;

		for(int index = 0; index < list.Count; index++)
		{
			if(index > 0)
			{
				if(index < list.Count - 1)
				{
					resultBuilder.Append(separator);
				}
				else
				{
					resultBuilder.Append(lastSeparator);
				}
			}
			resultBuilder.Append(System.Convert.ToString(list[index]));
		}

		return resultBuilder.ToString();
	}
	
	#endregion __stringjoin
	
	#region __stringleft
	
	/// <summary>
	/// Returns the first n characters, taking n's absolute value and capping it at the text length;
	/// ("hello", -2) gives "he".
	/// </summary>
	private static object __stringleft(object[] parameterValues)
	{
		if(parameterValues.Length != 2)
		{
			throw new System.ArgumentException("The number of arguments must be 2. (stringleft)");
		}			
		
		string text = parameterValues[0].ToString();
		if(text == null)
		{
			return "";
		}
		int end;
		// The count is parsed from its text form, so a fractional number such as 2.5 fails to
		// parse and yields an empty string.
		if(!int.TryParse(parameterValues[1].ToString(), out end))
		{
			return "";
		}
		return text.Substring(0, System.Math.Min(System.Math.Abs(end), text.Length));
	}
	
	#endregion __stringleft
	
	#region __stringmid
	
	/// <summary>
	/// Returns up to length characters from the absolute start position, cut off at the end of the
	/// text; ("hello", 1, 10) gives "ello".
	/// </summary>
	private static object __stringmid(object[] parameterValues)
	{
		if(parameterValues.Length != 3)
		{
			throw new System.ArgumentException("The number of arguments must be 3. (stringright)");
		}			
		
		string text = parameterValues[0].ToString();
		if(text == null)
		{
			return "";
		}
		
		int start;
		if(!int.TryParse(parameterValues[1].ToString(), out start))
		{
			return "";
		}

		// A start at or past the end yields an empty string instead of letting Substring throw.
		if(System.Math.Abs(start) >= text.Length)
		{
		    return "";
		}
		
		int length;
		if(!int.TryParse(parameterValues[2].ToString(), out length))
		{
			return "";
		}
		
		return text.Substring(System.Math.Abs(start), System.Math.Min(System.Math.Abs(length), text.Length - System.Math.Abs(start)));
	}
	
	#endregion __stringmid
	
	#region __stringreplace
	
	/// <summary>
	/// Replaces every occurrence of the second argument's text with the third's. A Pre argument is
	/// changed in place through its own Replace and the same object is returned; anything else is
	/// converted to a string, and String.Replace returns a new string.
	/// </summary>
	private static object __stringreplace(object[] parameterValues)
	{
		if(parameterValues.Length != 3)
		{
			throw new System.ArgumentException("The number of arguments must be 3. (stringreplace)");
		}			
		
		Evvitor.Plugin.Document.Scapi.Pre pre = parameterValues[0] as Evvitor.Plugin.Document.Scapi.Pre;
		if(pre != null)
		{
			pre.Replace(parameterValues[1].ToString(), parameterValues[2].ToString());
			return parameterValues[0];
		}
		else
		{
			// String.Replace throws ArgumentException when the text to find is empty.
			return parameterValues[0].ToString().Replace(parameterValues[1].ToString(), parameterValues[2].ToString());
		}
	}
	
	#endregion __stringreplace
	
}
}
