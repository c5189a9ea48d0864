// Part of the Dataverse stand-in: one form for the queries the plug-in sends (FetchXML,
// QueryExpression, QueryByAttribute) and their evaluation over the in-memory tables.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace RALDEVEL.D365IconsAndTooltips.Dataverse;

internal sealed class Query
{
    public string Entity;
    public string[] Selected; // null: all
    public Filter Where = new();
    public List<Link> Links = new();
    public List<(string Attribute, bool Descending)> Orders = new();
    public int? Top;

    public sealed class Filter
    {
        public bool Or;
        public List<(string Attribute, string Operator, object[] Values)> Conditions = new();
        public List<Filter> Filters = new();
    }

    public sealed class Link
    {
        public string Name, From, To, Alias;
        public bool Outer;
        public string[] Columns = Array.Empty<string>();
        public Filter Where = new();
        public List<Link> Links = new();
    }

    public static Query From(QueryBase query) => query switch
    {
        FetchExpression fetch => FromFetch(XDocument.Parse(fetch.Query).Root!),
        QueryExpression expression => new Query
        {
            Entity = expression.EntityName,
            Selected = Columns(expression.ColumnSet),
            Where = From(expression.Criteria),
            Links = expression.LinkEntities.Select(From).ToList(),
            Orders = expression.Orders.Select(o => (o.AttributeName, o.OrderType == OrderType.Descending)).ToList(),
            Top = expression.TopCount,
        },
        QueryByAttribute byAttribute => new Query
        {
            Entity = byAttribute.EntityName,
            Selected = Columns(byAttribute.ColumnSet),
            Where = new Filter { Conditions = byAttribute.Attributes.Select((a, i) => (a, "eq", new[] { byAttribute.Values[i] })).ToList() },
            Orders = byAttribute.Orders.Select(o => (o.AttributeName, o.OrderType == OrderType.Descending)).ToList(),
            Top = byAttribute.TopCount,
        },
        _ => throw new NotSupportedException(query.GetType().Name),
    };

    private static string[] Columns(ColumnSet columns) => columns == null || columns.AllColumns ? null : columns.Columns.ToArray();

    private static Filter From(FilterExpression filter) => new()
    {
        Or = filter.FilterOperator == LogicalOperator.Or,
        Conditions = filter.Conditions.Select(c => (c.AttributeName, c.Operator switch
        {
            ConditionOperator.Equal => "eq",
            ConditionOperator.NotEqual => "ne",
            ConditionOperator.In => "in",
            ConditionOperator.Like => "like",
            ConditionOperator.BeginsWith => "begins-with",
            ConditionOperator.EqualUserId => "eq-userid",
            ConditionOperator.Null => "null",
            ConditionOperator.NotNull => "not-null",
            _ => throw new NotSupportedException("Condition operator " + c.Operator),
        }, c.Values.ToArray())).ToList(),
        Filters = filter.Filters.Select(From).ToList(),
    };

    private static Link From(LinkEntity link) => new()
    {
        Name = link.LinkToEntityName,
        From = link.LinkToAttributeName,
        To = link.LinkFromAttributeName,
        Alias = link.EntityAlias,
        Outer = link.JoinOperator == JoinOperator.LeftOuter,
        Columns = Columns(link.Columns) ?? Array.Empty<string>(),
        Where = From(link.LinkCriteria),
        Links = link.LinkEntities.Select(From).ToList(),
    };

    private static Query FromFetch(XElement fetch)
    {
        var entity = fetch.Element("entity")!;
        return new Query
        {
            Entity = (string)entity.Attribute("name"),
            Selected = entity.Element("all-attributes") != null ? null : entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray(),
            Where = FetchFilter(entity.Elements("filter")),
            Links = entity.Elements("link-entity").Select(FetchLink).ToList(),
            Orders = entity.Elements("order").Select(o => ((string)o.Attribute("attribute"), (string)o.Attribute("descending") == "true")).ToList(),
            Top = (int?)fetch.Attribute("top"),
        };
    }

    private static Filter FetchFilter(IEnumerable<XElement> filters)
    {
        var result = new Filter();
        foreach (var filter in filters)
        {
            result.Filters.Add(new Filter
            {
                Or = (string)filter.Attribute("type") == "or",
                Conditions = filter.Elements("condition").Select(c => ((string)c.Attribute("attribute"), (string)c.Attribute("operator"),
                    c.Attribute("value") != null ? new object[] { (string)c.Attribute("value") } : c.Elements("value").Select(v => (object)v.Value).ToArray())).ToList(),
                Filters = filter.Elements("filter").Select(f => FetchFilter(new[] { f })).ToList(),
            });
        }
        return result;
    }

    private static Link FetchLink(XElement link) => new()
    {
        Name = (string)link.Attribute("name"),
        From = (string)link.Attribute("from"),
        To = (string)link.Attribute("to"),
        Alias = (string)link.Attribute("alias"),
        Outer = (string)link.Attribute("link-type") == "outer",
        Columns = link.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray(),
        Where = FetchFilter(link.Elements("filter")),
        Links = link.Elements("link-entity").Select(FetchLink).ToList(),
    };

    public EntityCollection Run(Organization organization, Guid userId)
    {
        IEnumerable<Entity> rows = organization.Rows(Entity).Where(r => organization.CanSee(r, userId) && Test(r, Where, userId));
        foreach (var (attribute, descending) in Orders)
            rows = rows is IOrderedEnumerable<Entity> sorted
                ? descending ? sorted.ThenByDescending(r => Sortable(r, attribute)) : sorted.ThenBy(r => Sortable(r, attribute))
                : descending ? rows.OrderByDescending(r => Sortable(r, attribute)) : rows.OrderBy(r => Sortable(r, attribute));
        var result = new EntityCollection { EntityName = Entity };
        foreach (var row in rows)
        {
            var entity = new Entity(row.LogicalName, row.Id);
            foreach (var attribute in row.Attributes.Where(a => Selected == null || Selected.Contains(a.Key) || a.Key == Entity + "id"))
                entity[attribute.Key] = attribute.Value;
            if (Links.All(link => Join(organization, row, link, entity, userId)))
                result.Entities.Add(entity);
            if (result.Entities.Count == Top) break;
        }
        return result;
    }

    /// <summary>An inner join keeps the row only when a linked row matches; its columns come aliased from the first.</summary>
    private static bool Join(Organization organization, Entity parent, Link link, Entity result, Guid userId)
    {
        var match = organization.Rows(link.Name).FirstOrDefault(r => organization.CanSee(r, userId)
            && Same(r.GetAttributeValue<object>(link.From), parent.GetAttributeValue<object>(link.To))
            && Test(r, link.Where, userId)
            && link.Links.All(nested => Join(organization, r, nested, result, userId)));
        if (match == null) return link.Outer;
        foreach (var column in link.Columns.Where(match.Contains))
            result[(link.Alias ?? link.Name) + "." + column] = new AliasedValue(link.Name, column, match[column]);
        return true;
    }

    private static bool Test(Entity row, Filter filter, Guid userId)
    {
        var results = filter.Conditions.Select(c => Test(row.GetAttributeValue<object>(c.Attribute), c.Operator, c.Values, userId))
            .Concat(filter.Filters.Select(f => Test(row, f, userId)));
        return filter.Or ? !results.Any() || results.Any(r => r) : results.All(r => r);
    }

    private static bool Test(object value, string op, object[] values, Guid userId) => op switch
    {
        "eq" => Same(value, values[0]),
        "ne" => !Same(value, values[0]),
        "in" => values.Any(v => Same(value, v)),
        "eq-userid" => Same(value, userId),
        "null" => value == null,
        "not-null" => value != null,
        "like" => value != null && Regex.IsMatch(Text(value), "^" + Regex.Escape(Text(values[0])).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline),
        "begins-with" => value != null && Text(value).StartsWith(Text(values[0]), StringComparison.OrdinalIgnoreCase),
        _ => throw new NotSupportedException("Condition operator " + op),
    };

    private static object Plain(object value) => value switch
    {
        EntityReference reference => reference.Id,
        OptionSetValue option => option.Value,
        Money money => money.Value,
        AliasedValue aliased => Plain(aliased.Value),
        _ => value,
    };

    private static string Text(object value) => Convert.ToString(Plain(value), CultureInfo.InvariantCulture);

    /// <summary>GUIDs compare with strings ignoring case and braces; text ignores case.</summary>
    public static bool Same(object left, object right)
    {
        left = Plain(left);
        right = Plain(right);
        if (left == null || right == null) return left == null && right == null;
        if (left is Guid || right is Guid) return Guid.TryParse(Text(left), out var a) && Guid.TryParse(Text(right), out var b) && a == b;
        if (left is bool || right is bool) return IsTrue(left) == IsTrue(right);
        return string.Equals(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTrue(object value) => value is bool b ? b : Text(value) is "1" or "true" or "True";

    private static string Sortable(Entity row, string attribute) => Text(row.GetAttributeValue<object>(attribute))?.ToUpperInvariant() ?? "";
}
