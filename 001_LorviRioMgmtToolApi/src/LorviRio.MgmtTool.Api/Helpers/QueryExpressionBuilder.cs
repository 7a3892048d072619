/*
 * Turns QueryFilter objects into a LINQ expression-tree predicate over T, so an IQueryable can be
 * filtered by property names and values chosen at run time. GetExpression<T> creates one lambda
 * parameter, asks the private GetExpression for a predicate per filter and folds the predicates
 * together. The Where extension applies the result, or returns the source unchanged when there is
 * none. The private builder first converts the filter value to the property's type, then picks the
 * comparison, calling string, list and Regex methods held in cached MethodInfo fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public static class QueryExpressionBuilder
    {
        /// <summary>
        /// Resolved once when the class is initialised; the list overloads are chosen per member
        /// type so that the parameter of Contains matches what is passed in.
        /// </summary>
        static readonly MethodInfo ContainsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
        static readonly MethodInfo StartsWithMethod = typeof(string).GetMethod("StartsWith", new[] { typeof(string) });
        static readonly MethodInfo EndsWithMethod = typeof(string).GetMethod("EndsWith", new[] { typeof(string) });
        static readonly MethodInfo IsNullOrEmptyMethod = typeof(string).GetMethod("IsNullOrEmpty", new[] { typeof(string) });
        static readonly MethodInfo ListContainsMethod = typeof(List<int>).GetMethod("Contains", new Type[] { typeof(int) });
        static readonly MethodInfo ListContainsShortMethod = typeof(List<short>).GetMethod("Contains", new Type[] { typeof(short) });
        static readonly MethodInfo ListContainsLongMethod = typeof(List<long>).GetMethod("Contains", new Type[] { typeof(long) });
        static readonly MethodInfo ListContainsByteMethod = typeof(List<byte>).GetMethod("Contains", new Type[] { typeof(byte) });
        static readonly MethodInfo ListContainsStringMethod = typeof(List<string>).GetMethod("Contains", new[] { typeof(string) });
        static readonly MethodInfo RegexIsMatchMethod = typeof(Regex).GetMethod("IsMatch", new[] { typeof(string), typeof(string) });

        /// <summary>
        /// Folds left to right with no precedence: each filter's Aggregation joins it to everything
        /// before it, and the first filter's Aggregation is unused. Filters A, B (OrElse), C
        /// (AndAlso) give (A || B) &amp;&amp; C. With no filters the result is null.
        /// </summary>
        public static Expression<Func<T, bool>> GetExpression<T>(IEnumerable<QueryFilter> filters)
        {
            ParameterExpression param = Expression.Parameter(typeof(T), "t");
            Expression exp = null;
            foreach (QueryFilter f in filters)
            {
                Expression expression = GetExpression(param, f);
                if (exp == null)
                {
                    exp = expression;
                }
                else
                {
                    exp = f.Aggregation == QueryAggregation.AndAlso ? Expression.AndAlso(exp, expression) : Expression.OrElse(exp, expression);
                }

            }
            if (exp == null)
            {
                return null;
            }
            return Expression.Lambda<Func<T, bool>>(exp, param);
        }

        /// <summary>
        /// An empty filter list gives no predicate, and the source comes back as it was.
        /// </summary>
        public static IQueryable<T> Where<T>(this IQueryable<T> source, IList<QueryFilter> filters)
        {
            Expression<Func<T, bool>> exp = GetExpression<T>(filters);
            if (exp == null)
            {
                return source;
            }
            return source.Where(exp);
        }
        
        /// <summary>
        /// Expression.GreaterThan needs both operands of one type, so a non-nullable side is first
        /// converted to the other side's Nullable type. Strings have no &gt; operator in expression
        /// trees, so they are compared as CompareTo(other) &gt; 0: "b" against "a" gives 1 &gt; 0,
        /// which is true.
        /// </summary>
        private static Expression GreaterThan(Expression e1, Expression e2)
        {
            if (IsNullableType(e1.Type) && !IsNullableType(e2.Type))
                e2 = Expression.Convert(e2, e1.Type);
            else if (!IsNullableType(e1.Type) && IsNullableType(e2.Type))
                e1 = Expression.Convert(e1, e2.Type);
            if (e1.Type == typeof(string))
            {
                MethodInfo compareTo = e1.Type.GetMethod("CompareTo", new[] { typeof(string) });
                ConstantExpression zero = Expression.Constant(0, typeof(int));
                var methodCalExp = Expression.Call(e1, compareTo, e2);
                return Expression.MakeBinary(ExpressionType.GreaterThan, methodCalExp, zero);
            }
            return Expression.GreaterThan(e1, e2);

        }
        /// <summary>
        /// Mirror of GreaterThan, using string.CompareTo(other) &lt; 0 for strings.
        /// </summary>
        private static Expression LessThan(Expression e1, Expression e2)
        {
            if (IsNullableType(e1.Type) && !IsNullableType(e2.Type))
                e2 = Expression.Convert(e2, e1.Type);
            else if (!IsNullableType(e1.Type) && IsNullableType(e2.Type))
                e1 = Expression.Convert(e1, e2.Type);
            if (e1.Type == typeof(string))
            {
                MethodInfo compareTo = e1.Type.GetMethod("CompareTo", new[] { typeof(string) });
                ConstantExpression zero = Expression.Constant(0, typeof(int));
                var methodCalExp = Expression.Call(e1, compareTo, e2);
                return Expression.MakeBinary(ExpressionType.LessThan, methodCalExp, zero);
            }
            return Expression.LessThan(e1, e2);

        }
        private static bool IsNullableType(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
        }
        /// <summary>
        /// Only the first dot-separated segment of PropertyName is looked up on T, after
        /// StringHelper.ToPascalCase; a second segment serves only as the element property in the
        /// child-collection and RegEx cases.
        /// </summary>
        private static Expression GetExpression(ParameterExpression param, QueryFilter filter)
        {
            string[] nameparts = filter.PropertyName.Split('.');
            MemberExpression member = Expression.Property(param, StringHelper.ToPascalCase(nameparts.First()));
            Type type = member?.Type ?? filter.Value?.GetType();
            if (type == null) return null;
            ConstantExpression constant;
            // List filters expect the value as a List<int>. For byte, short and long members it is
            // copied into a list of that element type so the matching Contains overload applies;
            // for example, List<int>{1,2} for an Int16 member becomes List<short>{1,2}. Other
            // members keep the value as given.
            if (filter.Operation == QueryOperation.ListContaines || filter.Operation == QueryOperation.ListExcludes)
            {
                switch (type.Name)
                {
                    case "Byte":
                        constant = Expression.Constant((filter.Value as List<int>).Select(v => Convert.ToByte(v)).ToList()); break;
                    case "Int16":
                        constant = Expression.Constant((filter.Value as List<int>).Select(v => Convert.ToInt16(v)).ToList()); break;
                    case "Int64":
                        constant = Expression.Constant((filter.Value as List<int>).Select(v => Convert.ToInt64(v)).ToList()); break;
                    default:
                        constant = Expression.Constant(filter.Value); break;
                }
            }
            else
            {
                // Scalar values are converted to the member's exact integer type, so a boxed long
                // 5 becomes an Int32 constant for an int property; a value out of range makes
                // Convert throw OverflowException.
                switch (type.Name)
                {
                    case "Int64":
                        constant = Expression.Constant(Convert.ToInt64(filter.Value)); break;
                    case "Int32":
                        constant = Expression.Constant(Convert.ToInt32(filter.Value)); break;
                    case "Int16":
                        constant = Expression.Constant(Convert.ToInt16(filter.Value)); break;
                    case "Byte":
                        constant = Expression.Constant(Convert.ToByte(filter.Value)); break;
                    default:
                        // Used for converting the value to generic type. (Nullables)
                        if (type.Name.Contains("Nullable"))
                        {
                            // Nullable<T> has the type name "Nullable`1", so nullable members
                            // reach this branch rather than the integer cases. A non-null value is
                            // converted to the underlying type (string "5" becomes int 5), and the
                            // comparison below lifts it to the nullable type.
                            if (filter.Value != null)
                            {
                                constant = Expression.Constant(Convert.ChangeType(filter.Value, member.Type.GetGenericArguments()[0]));
                            }
                            else
                            {
                                constant = Expression.Constant(filter.Value);
                            }
                        }
                        else
                        {
                            constant = Expression.Constant(filter.Value);
                        }
                        break;
                }
            }


            switch (filter.Operation)
            {
                case QueryOperation.Equals:
                    return Expression.Equal(member, Expression.Convert(constant, member.Type)); // Convert is used to handle nullable types.
                case QueryOperation.NotEquals:
                    return Expression.NotEqual(member, Expression.Convert(constant, member.Type)); // Convert is used to handle nullable types.
                case QueryOperation.GreaterThan:
                    return GreaterThan(member, constant);
                case QueryOperation.GreaterThanOrEqual:
                    return Expression.GreaterThanOrEqual(member, Expression.Convert(constant, member.Type)); // Convert is used to handle nullable types.
                case QueryOperation.LessThan:
                    return LessThan(member, constant);
                case QueryOperation.LessThanOrEqual:
                    return Expression.LessThanOrEqual(member, Expression.Convert(constant, member.Type)); // Convert is used to handle nullable types.
                // These call the string instance method on the member, so the member must be a
                // string and the value a string.
                case QueryOperation.Contains:
                    return Expression.Call(member, ContainsMethod, constant);
                case QueryOperation.StartsWith:
                    return Expression.Call(member, StartsWithMethod, constant);
                case QueryOperation.EndsWith:
                    return Expression.Call(member, EndsWithMethod, constant);
                case QueryOperation.ListContaines:
                case QueryOperation.ListExcludes:
                    MethodInfo method;
                    switch (type.Name)
                    {
                        case "String":
                            method = ListContainsStringMethod; break;
                        case "Byte":
                            method = ListContainsByteMethod; break;
                        case "Int16":
                            method = ListContainsShortMethod; break;
                        case "Int64":
                            method = ListContainsLongMethod; break;
                        default:
                            method = ListContainsMethod; break;
                    }
                    // The list is the call target and the member the argument, giving
                    // list.Contains(t.Prop); an enum member is cast to int to fit
                    // List<int>.Contains, and ListExcludes wraps the same call in Not.
                    if (filter.Operation == QueryOperation.ListContaines)
                    {
                        return Expression.Call(constant, method, type.IsEnum
                                ? Expression.Convert(member, typeof(int))
                                : member);
                    }
                    else
                    {
                        return Expression.Not(Expression.Call(constant, method, type.IsEnum
                            ? Expression.Convert(member, typeof(int))
                            : member));
                    }
                // For a name such as "Items.Name", member is the collection and its first generic
                // argument is the element type, so the result is t.Items.Any(t =>
                // t.Name.Contains(value)); the element property name is not passed through
                // ToPascalCase.
                case QueryOperation.ChildCollectionPropertyContains:
                    Type childType = member.Type.GetGenericArguments().First();
                    ParameterExpression childItemParameter = Expression.Parameter(childType, "t");
                    var prop = Expression.Property(childItemParameter, nameparts[1]);
                    var test = Expression.Call(
                                typeof(Enumerable),
                                "Any",
                                new[] { childType },
                                member,
                                Expression.Lambda(
                                    Expression.Call(prop, typeof(string).GetMethod("Contains", new[] { typeof(string) }), constant),
                                    childItemParameter));
                    return test;
                case QueryOperation.IsNullOrEmpty:
                    return Expression.Call(IsNullOrEmptyMethod, member);
                case QueryOperation.IsNull:
                    // The null constant is typed object, which Expression.Equal can only compare
                    // by reference, so this applies to reference-typed members.
                    return Expression.Equal(member, Expression.Constant(null, typeof(object)));
                case QueryOperation.RegEx:
                    // Regex.IsMatch(input, pattern) takes the member as input and the filter value
                    // as the pattern.
                    if (nameparts.Length == 1)
                        return Expression.Call(RegexIsMatchMethod, member, constant);
                    // property of the elements of a child collection ("DeviceLogs.SerialNumber")
                    Type regexChildType = member.Type.GetGenericArguments().First();
                    ParameterExpression regexChildParameter = Expression.Parameter(regexChildType, "t");
                    var regexChildProp = Expression.Property(regexChildParameter, nameparts[1]);
                    return Expression.Call(typeof(Enumerable), "Any", new[] { regexChildType }, member,
                        Expression.Lambda(Expression.Call(RegexIsMatchMethod, regexChildProp, constant), regexChildParameter));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds t =&gt; (PropertyType)t.propertyName for a property chosen at run time. The name
        /// is used exactly as given, and the Convert node lets a caller ask for a wider type such
        /// as object, which boxes a value-type property.
        /// </summary>
        public static Expression<Func<T, PropertyType>> GetPropertyExpression<T, PropertyType>(string propertyName)
        {
            var param = Expression.Parameter(typeof(T), "t");

            var prop = Expression.Property(param, propertyName); // t.SomeProperty
            var convExpr = Expression.Convert(prop, typeof(PropertyType));

            var res = Expression.Lambda<Func<T, PropertyType>>(convExpr, param);
            return res;
        }

    }
}
