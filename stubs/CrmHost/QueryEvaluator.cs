// Part of the organization service stand-in: evaluates a QueryExpression over the records in
// memory: criteria with nested filters, Equal/NotEqual conditions compared as CRM compares them,
// links with their criteria and aliased columns, and orders.
namespace CrmHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    internal static class QueryEvaluator
    {
        private sealed class Row
        {
            public Entity Record;
            public List<KeyValuePair<string, AliasedValue>> Aliased = new List<KeyValuePair<string, AliasedValue>>();
        }

        /// <summary>
        /// Unlike CRM, this stub ignores TopCount, paging, Distinct, nested links and link orders,
        /// and join operators other than LeftOuter act as inner joins.
        /// </summary>
        public static IEnumerable<Entity> Run(QueryExpression query, IEnumerable<Entity> records,
            Func<string, IEnumerable<Entity>> recordsOf, Func<Entity, ColumnSet, Entity> project)
        {
            var rows = records.Where(r => Matches(r, query.Criteria)).Select(r => new Row { Record = r }).ToList();

            int linkNumber = 0;
            foreach (LinkEntity link in query.LinkEntities)
            {
                linkNumber++;
                // An unnamed link gets CRM's alias: the linked entity's name and the link's number.
                string alias = string.IsNullOrEmpty(link.EntityAlias) ? link.LinkToEntityName + linkNumber : link.EntityAlias;
                var linked = recordsOf(link.LinkToEntityName).Where(l => Matches(l, link.LinkCriteria)).ToList();
                var joined = new List<Row>();

                foreach (Row row in rows)
                {
                    object from = row.Record.Contains(link.LinkFromAttributeName) ? row.Record[link.LinkFromAttributeName] : null;
                    var matches = linked.Where(l => from != null && l.Contains(link.LinkToAttributeName) && Same(from, l[link.LinkToAttributeName])).ToList();

                    if (matches.Count == 0 && link.JoinOperator == JoinOperator.LeftOuter)
                        joined.Add(row);

                    foreach (Entity match in matches)
                    {
                        var next = new Row { Record = row.Record, Aliased = row.Aliased.ToList() };
                        foreach (var attribute in project(match, link.Columns).Attributes)
                            next.Aliased.Add(new KeyValuePair<string, AliasedValue>(alias + "." + attribute.Key,
                                new AliasedValue(link.LinkToEntityName, attribute.Key, attribute.Value)));
                        joined.Add(next);
                    }
                }
                rows = joined;
            }

            IOrderedEnumerable<Row> ordered = null;
            foreach (OrderExpression order in query.Orders)
            {
                Func<Row, object> key = row => row.Record.Contains(order.AttributeName) ? row.Record[order.AttributeName] : null;
                var comparer = Comparer<object>.Create(CompareValues);
                if (ordered == null)
                    ordered = order.OrderType == OrderType.Ascending ? rows.OrderBy(key, comparer) : rows.OrderByDescending(key, comparer);
                else
                    ordered = order.OrderType == OrderType.Ascending ? ordered.ThenBy(key, comparer) : ordered.ThenByDescending(key, comparer);
            }

            foreach (Row row in (IEnumerable<Row>)ordered ?? rows)
            {
                Entity result = project(row.Record, query.ColumnSet);
                foreach (var aliased in row.Aliased)
                    result[aliased.Key] = aliased.Value;
                yield return result;
            }
        }

        private static bool Matches(Entity record, FilterExpression filter)
        {
            if (filter == null)
                return true;

            var results = filter.Conditions.Select(c => Matches(record, c))
                .Concat(filter.Filters.Select(f => Matches(record, f)));

            return filter.FilterOperator == LogicalOperator.Or ? !results.Any() || results.Any(r => r) : results.All(r => r);
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            object value = record.Contains(condition.AttributeName) ? record[condition.AttributeName] : null;

            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && condition.Values.Any(v => Same(value, v));
                case ConditionOperator.NotEqual:
                    // As in SQL, a record without the value matches neither Equal nor NotEqual.
                    return value != null && !condition.Values.Any(v => Same(value, v));
                // Only Equal and NotEqual are evaluated here; CRM supports many more operators,
                // which this stub refuses with a fault.
                default:
                    throw OrganizationService.Fault("The condition operator " + condition.Operator + " is not supported.");
            }
        }

        /// <summary>
        /// Compares as CRM does: a reference by its id, an option set by its value, a bool against
        /// "1"/"0"/"true"/"false", a Guid against its text, text without regard to case.
        /// </summary>
        private static bool Same(object value, object other)
        {
            string text = Text(value);
            string otherText = Text(other);

            if (value is bool && other is string)
                otherText = string.Equals(otherText, "true", StringComparison.OrdinalIgnoreCase) ? "1"
                    : string.Equals(otherText, "false", StringComparison.OrdinalIgnoreCase) ? "0" : otherText;

            return string.Equals(text, otherText, StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case EntityReference reference:
                    return reference.Id.ToString();
                case OptionSetValue option:
                    return option.Value.ToString(CultureInfo.InvariantCulture);
                case Money money:
                    return money.Value.ToString(CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? "1" : "0";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        private static int CompareValues(object x, object y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;
            if (x.GetType() == y.GetType() && x is IComparable comparable)
                return comparable.CompareTo(y);
            return string.Compare(Text(x), Text(y), StringComparison.OrdinalIgnoreCase);
        }
    }
}
