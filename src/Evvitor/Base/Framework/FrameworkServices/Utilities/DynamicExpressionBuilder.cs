/*
 * Combines two predicate lambdas into one with a short-circuit AND or OR. The second lambda's
 * parameters are rebound to the first's, so the result is a single lambda with one parameter list.
 * A null on either side returns the other side unchanged, and two nulls throw. ReplaceParameter
 * and its nested visitor do the rebinding, and the Or overloads share it with the And overloads.
 */
using System;
using System.Linq.Expressions;
using System.Collections.ObjectModel;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class DynamicExpressionBuilder
    {
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            // Because a single null returns the other side as is, a caller can start from null and
            // fold in predicates one by one; only a call where both sides are null fails.
            if (expr1 == null && expr2 == null)
                throw new ArgumentNullException("expr1 and expr2");

            if (expr1 == null) return expr2;
            if (expr2 == null) return expr1;

            // expr2's body still refers to expr2's own ParameterExpression objects, so it is
            // rebound to expr1's before being joined; left unbound, those nodes would make the new
            // lambda fail to compile. AndAlso skips expr2's part when expr1's is false.
            return Expression.Lambda<Func<T, bool>>(
                Expression.AndAlso(expr1.Body, expr2.Body.ReplaceParameter(expr2.Parameters, expr1.Parameters)), expr1.Parameters);
        }

        public static Expression<Func<T1, T2, bool>> And<T1, T2>(this Expression<Func<T1, T2, bool>> expr1, Expression<Func<T1, T2, bool>> expr2)
        {
            if (expr1 == null && expr2 == null)
                throw new ArgumentNullException("expr1 and expr2");

            if (expr1 == null) return expr2;
            if (expr2 == null) return expr1;

            // Both parameters are mapped by position, so expr2's second parameter becomes expr1's
            // second, and so on.
            return Expression.Lambda<Func<T1, T2, bool>>(
                Expression.AndAlso(expr1.Body, expr2.Body.ReplaceParameter(expr2.Parameters, expr1.Parameters)), expr1.Parameters);
        }


        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            if (expr1 == null && expr2 == null)
                throw new ArgumentNullException("expr1 and expr2");

            if (expr1 == null) return expr2;
            if (expr2 == null) return expr1;

            // OrElse skips the rebound expr2 body whenever expr1's body is already true.
            return Expression.Lambda<Func<T, bool>>(
                Expression.OrElse(expr1.Body, expr2.Body.ReplaceParameter(expr2.Parameters, expr1.Parameters)), expr1.Parameters);
        }

        public static Expression<Func<T1, T2, bool>> Or<T1, T2>(this Expression<Func<T1, T2, bool>> expr1, Expression<Func<T1, T2, bool>> expr2)
        {
            if (expr1 == null && expr2 == null)
                throw new ArgumentNullException("expr1 and expr2");

            if (expr1 == null) return expr2;
            if (expr2 == null) return expr1;

            return Expression.Lambda<Func<T1, T2, bool>>(
                Expression.OrElse(expr1.Body, expr2.Body.ReplaceParameter(expr2.Parameters, expr1.Parameters)), expr1.Parameters);
        }

        /// <summary>
        /// Returns a copy of the expression in which each occurrence of source[i] is replaced by
        /// target[i]; the input tree is left unchanged.
        /// </summary>
        public static Expression ReplaceParameter(this Expression expression, ReadOnlyCollection<ParameterExpression> source, ReadOnlyCollection<ParameterExpression> target)
        {
            return new ParameterReplacer { Source = source, Target = target }.Visit(expression);
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            public ReadOnlyCollection<ParameterExpression> Source;
            public ReadOnlyCollection<ParameterExpression> Target;

            protected override Expression VisitParameter(ParameterExpression node)
            {
                // IndexOf matches parameter nodes by reference, not by name, so a parameter of the
                // same name and type from another lambda is not replaced.
                int idx = Source.IndexOf(node);
                // A parameter not found in Source, for example one belonging to a nested lambda,
                // is visited normally and stays where it is.
                return idx < 0 ? base.VisitParameter(node) : Target[idx];
            }
        }
    }

}
