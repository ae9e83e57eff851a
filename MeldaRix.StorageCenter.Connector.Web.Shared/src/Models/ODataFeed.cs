/*
 * Holds a list of OData entities and applies the current request's query options to it in memory.
 * ApplyFilters narrows and sorts Feed; ApplyPagingFilters then skips and takes entries and wraps
 * the rest in a Page that keeps the earlier total. Count, written as odata.count, reads that
 * total, so a paged response still reports how many entities matched. Options come through the
 * ODataContext given at construction, and $filter terms are read by Matches, Literal and
 * Normalize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace MeldaRix.Api.Models
{
    /// <summary>
    /// A list of entities with the request's $filter, $orderby, $top and $skip applied on demand.
    /// </summary>
    public class ODataFeed<T> : ODataObject where T : ODataObject
    {
        private readonly ODataContext _context;

        public ODataFeed(List<T> feed, string entitySet, ODataContext context)
        {
            Feed = feed;
            _context = context;
            // Without a context, Option returns null for every name, so both Apply methods leave
            // the entities as they are.
            url = context != null ? context.RequestUri : null;
        }

        [JsonProperty("odata.count")]
        public int Count
        {
            // A Page reports its pre-paging total; otherwise this is the list's own size, or 0
            // when Feed is null. Example: 25 entities with $skip=10 and $top=10 leave 10 in Feed,
            // but Count stays 25.
            get { return Feed is Page page ? page.Total : Feed != null ? Feed.Count : 0; }
        }

        [JsonProperty("value")]
        public List<T> Feed { get; set; }

        /// <summary>
        /// $filter takes clauses joined by "and": "Prop eq 'x'" (also ne, gt, ge, lt, le),
        /// startswith(Prop,'x'), endswith(Prop,'x'), substringof('x',Prop) and
        /// isof('MeldaRix.Api.Models.Folder'). $orderby takes "Prop [asc|desc]" entries.
        /// </summary>
        public void ApplyFilters()
        {
            string filter = Option("$filter");
            if (Feed != null && filter != null)
            {
                // Each clause narrows Feed in turn, so all clauses must hold. ToList runs the
                // filter at once, using this iteration's c.
                foreach (string clause in filter.Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string c = clause.Trim();
                    Feed = Feed.Where(x => Matches(x, c)).ToList();
                }
            }

            string orderBy = Option("$orderby");
            if (Feed != null && orderBy != null)
            {
                // The first entry sorts and later entries only break ties: "Name desc,
                // CreationDate" orders by name descending, then by creation date ascending. Keys
                // are raw property values, so enums sort by their underlying number and nulls sort
                // first in ascending order.
                IOrderedEnumerable<T> ordered = null;
                foreach (string entry in orderBy.Split(','))
                {
                    string[] parts = entry.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Skips empty entries, such as the one a trailing comma leaves.
                    if (parts.Length == 0)
                    {
                        continue;
                    }
                    bool desc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                    Func<T, object> key = x => Value(x, parts[0]);
                    if (ordered == null)
                    {
                        ordered = desc ? Feed.OrderByDescending(key, Comparer<object>.Default) : Feed.OrderBy(key, Comparer<object>.Default);
                    }
                    else
                    {
                        ordered = desc ? ordered.ThenByDescending(key, Comparer<object>.Default) : ordered.ThenBy(key, Comparer<object>.Default);
                    }
                }
                if (ordered != null)
                {
                    // Replacing Feed with a plain list drops any Page, so ApplyFilters must run
                    // before ApplyPagingFilters for Count to report the filtered total.
                    Feed = ordered.ToList();
                }
            }
        }

        public void ApplyPagingFilters()
        {
            // total is captured before paging so the Page can report it afterwards.
            int skip, top, total = Count;
            if (Feed != null && int.TryParse(Option("$skip"), out skip))
            {
                Feed = Feed.Skip(skip).ToList();
            }
            if (Feed != null && int.TryParse(Option("$top"), out top))
            {
                Feed = Feed.Take(top).ToList();
            }
            if (Feed != null)
            {
                // Feed is wrapped even when neither option is given, so Count keeps returning
                // total.
                Feed = new Page(Feed, total);
            }
        }

        /// <summary>
        /// A page of entities that keeps the number before $skip and $top, also in a feed made of it.
        /// </summary>
        private sealed class Page : List<T>
        {
            public Page(IEnumerable<T> items, int total) : base(items)
            {
                Total = total;
            }

            public int Total { get; }
        }

        private string Option(string name)
        {
            return _context != null ? _context.Query[name] : null;
        }

        private static bool Matches(T item, string clause)
        {
            // A '(' after the first character together with a closing ')' marks a function clause;
            // its arguments are split on commas and trimmed.
            int open = clause.IndexOf('(');
            if (open > 0 && clause.EndsWith(")"))
            {
                string function = clause.Substring(0, open).Trim().ToLowerInvariant();
                string[] args = clause.Substring(open + 1, clause.Length - open - 2).Split(',').Select(a => a.Trim()).ToArray();
                switch (function)
                {
                    case "isof":
                        // Compares the runtime type's full name exactly, so a Folder does not
                        // match isof('MeldaRix.Api.Models.Item').
                        return item.GetType().FullName == Literal(args[0]) as string;
                    case "startswith":
                        return Text(item, args[0]).StartsWith(Literal(args[1]) as string ?? "", StringComparison.OrdinalIgnoreCase);
                    case "endswith":
                        return Text(item, args[0]).EndsWith(Literal(args[1]) as string ?? "", StringComparison.OrdinalIgnoreCase);
                    case "substringof":
                        // substringof takes the text first and the property second, the reverse of
                        // startswith and endswith.
                        return Text(item, args[1]).IndexOf(Literal(args[0]) as string ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Unsupported $filter function: " + function);
            }

            // Splitting into at most three parts keeps spaces inside the literal: "Name eq 'My
            // File'" gives Name, eq and 'My File'.
            string[] p = clause.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 3)
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Invalid $filter clause: " + clause);
            }
            // A property the item lacks reads as null, and Comparer<object>.Default puts null
            // before any value and treats two nulls as equal, so "X eq null" matches a missing or
            // null property.
            int cmp = Comparer<object>.Default.Compare(Normalize(Value(item, p[0])), Normalize(Literal(p[2])));
            switch (p[1].ToLowerInvariant())
            {
                case "eq": return cmp == 0;
                case "ne": return cmp != 0;
                case "gt": return cmp > 0;
                case "ge": return cmp >= 0;
                case "lt": return cmp < 0;
                case "le": return cmp <= 0;
            }
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Unsupported $filter operator: " + p[1]);
        }

        private static object Value(T item, string property)
        {
            // Property names match case-insensitively on the item's runtime type, so a Folder-only
            // property such as Children is found on folders and reads as null on other items.
            PropertyInfo info = item.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return info != null ? info.GetValue(item) : null;
        }

        private static string Text(T item, string property)
        {
            // A null value becomes empty text, so the string functions never receive null.
            return Convert.ToString(Value(item, property), CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// 'text', numbers, true/false, null and datetime'...' literals.
        /// </summary>
        private static object Literal(string token)
        {
            if (token.StartsWith("datetime'", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the 9-character datetime' prefix and the closing quote, then reads the
                // rest as UTC.
                return DateTime.Parse(token.Substring(9).TrimEnd('\''), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            if (token.Length > 1 && token.StartsWith("'") && token.EndsWith("'"))
            {
                // Strips the outer quotes and turns each doubled quote into one: 'it''s' gives
                // it's.
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            }
            if (token == "null")
            {
                return null;
            }
            bool b;
            // true and false parse case-insensitively. Any token that matches none of these forms
            // must be a decimal, or decimal.Parse throws FormatException.
            if (bool.TryParse(token, out b))
            {
                return b;
            }
            return decimal.Parse(token, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers compare as decimals and enums as their names, so "FileSizeBytes gt 10" and
        /// "ZoneType eq 'Personal'" compare like with like.
        /// </summary>
        private static object Normalize(object value)
        {
            if (value is Enum)
            {
                return value.ToString();
            }
            // Literal numbers are decimals, so a long FileSizeBytes of 2048 becomes 2048m before
            // "gt 10" compares it with 10m. Other types, such as DateTime and bool, are compared
            // as they are.
            if (value is int || value is long || value is double || value is float)
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            return value;
        }
    }
}
