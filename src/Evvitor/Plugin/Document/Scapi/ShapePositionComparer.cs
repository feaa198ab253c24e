using System;
using System.Collections;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Orders shapes by their position on the diagram, by X or by Y alone or by one and then the
    /// other. Entries that are no shapes have no position: they come first or last, as chosen.
    /// </summary>
    internal sealed class ShapePositionComparer : IComparer
    {
        internal enum CompareMode
        {
            XFirst,
            XFirstYSecond,
            YFirst,
            YFirstXSecond
        }

        private readonly CompareMode _mode;
        private readonly bool _undefinedCompliesTop;

        internal ShapePositionComparer(CompareMode mode, bool undefinedCompliesTop)
        {
            _mode = mode;
            _undefinedCompliesTop = undefinedCompliesTop;
        }

        public int Compare(object x, object y)
        {
            var left = x as IShape;
            var right = y as IShape;
            if (left == null || right == null)
            {
                if (left == null && right == null)
                {
                    return 0;
                }
                int undefinedFirst = left == null ? -1 : 1;
                return _undefinedCompliesTop ? undefinedFirst : -undefinedFirst;
            }

            switch (_mode)
            {
                case CompareMode.XFirst:
                    return left.Position.X.CompareTo(right.Position.X);
                case CompareMode.XFirstYSecond:
                    int byX = left.Position.X.CompareTo(right.Position.X);
                    return byX != 0 ? byX : left.Position.Y.CompareTo(right.Position.Y);
                case CompareMode.YFirst:
                    return left.Position.Y.CompareTo(right.Position.Y);
                default:
                    int byY = left.Position.Y.CompareTo(right.Position.Y);
                    return byY != 0 ? byY : left.Position.X.CompareTo(right.Position.X);
            }
        }
    }
}
