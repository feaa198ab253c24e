/*
 * Small helper types for template processing: a record for filtering on an attribute value, block
 * records that track whether template content is skipped, a comparer that sorts entities by up to
 * three attributes, an equality comparer for shapes, and two queue extensions. The entity comparer
 * reads each attribute as a culture-specific string. For each criterion it compares the strings as
 * integers, floats or dates when the first entity's storage declares that data type and both
 * strings parse. Otherwise it falls back to plain string comparison. The types share no state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Plain holder for one attribute comparison: the attribute name, an operator code, the value
    /// to compare against and the culture to read it in. It does not check its arguments, and every
    /// property can be reassigned after construction.
    /// </summary>
    public sealed class AttributeValueFilter
    {
        public AttributeValueFilter(
            String compareAttribute, Int32 compareOperator, String compareValue, CultureInfo compareCulture)
        {
            CompareAttribute = compareAttribute;
            CompareOperator = compareOperator;
            CompareValue = compareValue;
            CompareCulture = compareCulture;
        }

        #region Properties

        public String CompareAttribute { get; set; }

        public CultureInfo CompareCulture { get; set; }

        public Int32 CompareOperator { get; set; }

        public String CompareValue { get; set; }

        #endregion
    }


    /// <summary>
    /// Base record for a nested template block; SkipContent tells whether the block's content is to
    /// be left out.
    /// </summary>
    abstract class Block
    {
        #region Constructors
        protected Block(Boolean skipContent, Int32 sequenceCount)
        {
            SkipContent = skipContent;
            SequenceCount = sequenceCount;
        }
        #endregion


        #region Properties


        public Int32 SequenceCount { get; protected internal set; }


        public Boolean SkipContent { get; protected internal set; }
        #endregion
    }


    sealed class Choose : Block
    {
        #region Constructors
        /// <summary>
        /// The block always starts out skipping content, whatever skipContent is passed. The
        /// caller's skip state is kept in OuterSkipContent instead.
        /// </summary>
        internal Choose(Boolean skipContent, Int32 sequenceCount)
            : base(true, sequenceCount)
        {
            OuterSkipContent = skipContent;
            MatchFound = false;
        }
        #endregion


        #region Properties


        internal Boolean MatchFound { get; private set; }


        internal Boolean OuterSkipContent { get; private set; }
        #endregion

        /// <summary>
        /// One-way switch: once set, MatchFound cannot be cleared on this instance.
        /// </summary>
        internal void MarkMatchFound()
        {
            MatchFound = true;
        }
    }

    /// <summary>
    /// Orders entities by Criterion1, then Criterion2, then Criterion3, moving to the next key only
    /// when the previous one compares equal. Attribute values are read in Culture, so the culture
    /// also affects how numbers and dates parse as text.
    /// </summary>
    public sealed class EntityAttributeComparer : Comparer<IEntity>
    {
        #region Properties

        public String Criterion1
        {
            get;
            set;
        }

        public String Criterion2
        {
            get;
            set;
        }

        public String Criterion3
        {
            get;
            set;
        }

        public CultureInfo Culture
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Numeric and date comparison applies only when both strings parse. For example, with
        /// Integer, "9" against "10" gives -1. If either value fails to parse, string comparison
        /// makes "9" sort after "10".
        /// </summary>
        static private Int32 CompareHelper(AttributeDataType dataType, String xValue, String yValue)
        {
            //Try to detect right datatype
            if (dataType == AttributeDataType.Integer)
            {
                //Try to convert strings to integers 
                Int32 valueX;
                Int32 valueY;
                if (Int32.TryParse(xValue, out valueX) && Int32.TryParse(yValue, out valueY))
                {
                    return valueX.CompareTo(valueY);
                }
            }
            else if (dataType == AttributeDataType.Float)
            {
                //Try to convert strings to floats 
                Single valueX;
                Single valueY;
                if (Single.TryParse(xValue, out valueX) && Single.TryParse(yValue, out valueY))
                {
                    return valueX.CompareTo(valueY);
                }
            }
            else if (dataType == AttributeDataType.Date || dataType == AttributeDataType.Timestamp
                     || dataType == AttributeDataType.Time || dataType == AttributeDataType.Date)
            {
                //Try to convert strings to dates 
                DateTime valueX;
                DateTime valueY;
                if (DateTime.TryParse(xValue, out valueX) && DateTime.TryParse(yValue, out valueY))
                {
                    return valueX.CompareTo(valueY);
                }
            }

            //default handling
            return String.Compare(xValue, yValue);
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework",
            MessageId = "System.DateTime.TryParse(System.String,System.DateTime@)"),
         SuppressMessage("Microsoft.Globalization", "CA1307:SpecifyStringComparison",
             MessageId = "System.String.CompareTo(System.String)"),
         SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes")]
        public override Int32 Compare(IEntity x, IEntity y)
        {
            // Null entities sort before non-null ones, and two nulls count as equal.
            if (x == null && y == null)
            {
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }

            //1
            AttributeDataType type = x.Storage.GetAttributeDataType(Criterion1);
            // The data type is always taken from x's storage, while the values come from each
            // entity. This works as long as both entities declare the attribute the same way.
            String xAttributeValue = x.GetAttributeValue(Criterion1, Culture, false);
            String yAttributeValue = y.GetAttributeValue(Criterion1, Culture, false);

            Int32 res = CompareHelper(type, xAttributeValue, yAttributeValue);
            if (res != 0)
            {
                return res;
            }

            //2
            type = x.Storage.GetAttributeDataType(Criterion2);
            xAttributeValue = x.GetAttributeValue(Criterion2, Culture, false);
            yAttributeValue = y.GetAttributeValue(Criterion2, Culture, false);

            res = CompareHelper(type, xAttributeValue, yAttributeValue);
            if (res != 0)
            {
                return res;
            }

            //3
            type = x.Storage.GetAttributeDataType(Criterion3);
            xAttributeValue = x.GetAttributeValue(Criterion3, Culture, false);
            yAttributeValue = y.GetAttributeValue(Criterion3, Culture, false);

            res = CompareHelper(type, xAttributeValue, yAttributeValue);
            // The third criterion's result is returned as is, so entities equal on all three keys
            // compare as 0.
            return res;
        }
    }

    /// <summary>
    /// Two shapes count as equal when their ItemKey values are equal, so hashing and de-duplication
    /// ignore all other shape data.
    /// </summary>
    internal class EvaluatedDiagramContentShapeEqualityComparer : IEqualityComparer<IShape>
    {
        public bool Equals(IShape x, IShape y)
        {
            return x.ItemKey.Equals(y.ItemKey);
        }

        public int GetHashCode(IShape obj)
        {
            return obj.ItemKey.GetHashCode();
        }
    }

    static internal class ExtensionMethods
    {
        /// <summary>
        /// Walks the entire queue, so it takes time in proportion to its length. It returns the
        /// most recently enqueued item and throws when the queue is empty.
        /// </summary>
        internal static T Last<T>(this Queue<T> queue)
        {
            if (queue.Count == 0) throw new InvalidOperationException();

            T result = default(T);

            foreach (T item in queue)
            {
                result = item;
            }

            return result;
        }

        /// <summary>
        /// Keeps the first newCount items in dequeue order and drops the newest ones. A count
        /// larger than the current length throws, and an equal count leaves the queue untouched.
        /// </summary>
        internal static void TrimTo<T>(this Queue<T> queue, int newCount)
        {
            if (queue.Count < newCount) throw new ArgumentOutOfRangeException();
            if (queue.Count == newCount) return;

            var arr = queue.ToArray();
            queue.Clear();
            for (int i = 0; i < newCount; ++i)
            {
                queue.Enqueue(arr[i]);
            }
        }
    }
}
