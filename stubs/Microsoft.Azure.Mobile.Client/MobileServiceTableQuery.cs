// Stand-in for Microsoft.Azure.Mobile.Client: table queries (Where predicates, read locally or sent as an OData $filter).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;

namespace Microsoft.WindowsAzure.MobileServices
{
    public interface IMobileServiceTableQuery<T>
    {
        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);

        Task<List<T>> ToListAsync();
    }

    internal class MobileServiceTableQuery<T> : IMobileServiceTableQuery<T>
    {
        readonly MobileServiceSyncTable<T> table;
        readonly List<Expression<Func<T, bool>>> predicates;

        public MobileServiceTableQuery(MobileServiceSyncTable<T> table, List<Expression<Func<T, bool>>> predicates)
        {
            this.table = table;
            this.predicates = predicates;
        }

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            return new MobileServiceTableQuery<T>(table, new List<Expression<Func<T, bool>>>(predicates) { predicate });
        }

        public async Task<List<T>> ToListAsync()
        {
            IEnumerable<T> items = await table.ToListAsync();
            foreach (var predicate in predicates)
                items = items.Where(predicate.Compile());
            return items.ToList();
        }

        // "Prop eq 'value' and Other eq 3", or null without predicates.
        public string ODataFilter()
        {
            var parts = new List<string>();
            foreach (var predicate in predicates)
                Translate(predicate.Body, parts);
            return parts.Count == 0 ? null : string.Join(" and ", parts);
        }

        static void Translate(Expression e, List<string> parts)
        {
            var binary = e as BinaryExpression;
            if (e.NodeType == ExpressionType.AndAlso)
            {
                Translate(binary.Left, parts);
                Translate(binary.Right, parts);
                return;
            }
            if (e.NodeType == ExpressionType.Equal)
            {
                var member = ItemMember(binary.Left);
                var other = binary.Right;
                if (member == null)
                {
                    member = ItemMember(binary.Right);
                    other = binary.Left;
                }
                if (member != null)
                {
                    var value = Expression.Lambda(other).Compile().DynamicInvoke();
                    parts.Add(MobileServiceJson.NameOf(typeof(T), member.Member.Name) + " eq " + Literal(value));
                    return;
                }
            }
            // Only equality between a member of the item and a value, joined by &&, can be sent to
            // the server. Other comparisons, ||, ! and method calls throw NotSupportedException
            // here, while the library's query provider translates them to OData. Reading the same
            // query locally with ToListAsync still accepts any predicate.
            throw new NotSupportedException("Query form not supported: " + e);
        }

        // x.Prop (possibly converted) where x is the query's item.
        static MemberExpression ItemMember(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert)
                e = ((UnaryExpression)e).Operand;
            var member = e as MemberExpression;
            return member != null && member.Expression is ParameterExpression ? member : null;
        }

        static string Literal(object value)
        {
            if (value == null) return "null";
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is Enum) return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
