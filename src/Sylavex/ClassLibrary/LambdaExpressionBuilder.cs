/*
 * Builds a LINQ predicate that ORs case-insensitive substring tests over chosen string and Guid
 * properties, so one search text can match several columns in a query.
 */
using System;
using System.Linq.Expressions;

namespace Sylavex.ClassLibrary;

public static class LambdaExpressionBuilder
{
    /// <summary>
    /// x => any of the named string or Guid properties of x contains filter, case-insensitively.
    /// Names of other properties, or of none, are passed over.
    /// </summary>
    public static Expression<Func<T, bool>> GetCommonFilterExpression<T>(string[] fields, string filter)
    {
        var x = Expression.Parameter(typeof(T), "x");
        var lowerFilter = filter.ToLower();
        // Capturing the value in a closure lets providers such as EF Core send it as a query
        // parameter instead of inlining it.
        Expression<Func<string>> value = () => lowerFilter;
        // The OR chain starts at false, so when no named field is usable, every row is filtered
        // out.
        Expression body = Expression.Constant(false);
        foreach (var field in fields)
        {
            var property = typeof(T).GetProperty(field);
            var type = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (type != typeof(string) && type != typeof(Guid)) continue;

            Expression member = Expression.Property(x, property!);
            // A non-nullable Guid needs no null check. Other properties are tested for null first
            // and joined with AndAlso, so ToLower never runs on null.
            var notNull = property!.PropertyType == typeof(Guid) ? null : Expression.NotEqual(member, Expression.Constant(null, property.PropertyType));
            if (property.PropertyType == typeof(Guid?)) member = Expression.Property(member, nameof(Nullable<Guid>.Value));
            if (type == typeof(Guid)) member = Expression.Call(member, nameof(ToString), null);

            // Both sides are lowercased. For example, filter "ABC" matches "xAbCy".
            Expression test = Expression.Call(Expression.Call(member, nameof(string.ToLower), null), nameof(string.Contains), null, value.Body);
            body = Expression.OrElse(body, notNull == null ? test : Expression.AndAlso(notNull, test));
        }
        return Expression.Lambda<Func<T, bool>>(body, x);
    }
}
