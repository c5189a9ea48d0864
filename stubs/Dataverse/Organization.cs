// Stand-in for a Dataverse organization, which can't be had here: a plain in-memory store of
// tables of Entity rows and attribute metadata, loaded from a seed file (seed.json). It does what the
// plug-in asks of it and no more; OrganizationService acts on it as one user.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace RALDEVEL.D365IconsAndTooltips.Dataverse;

public sealed class Organization
{
    public string Name { get; private set; } = "";
    public string Version { get; private set; } = "";
    public Guid SystemUserId { get; private set; }
    /// <summary>User ids by the names the seed gives them.</summary>
    public Dictionary<string, Guid> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<Entity>> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Every ParameterXml that a PublishXmlRequest sent.</summary>
    public List<string> Published { get; } = new();
    private readonly Dictionary<string, JsonElement> metadata = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads a seed file. A seed may name another as "base", which is loaded first and which its
    /// own tables, rows and users add to.
    /// </summary>
    public static Organization Load(string path)
    {
        var organization = new Organization();
        organization.Read(Path.GetFullPath(path));
        return organization;
    }

    private void Read(string path)
    {
        var seed = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        if (seed.TryGetProperty("base", out var basePath)) Read(Path.Combine(Path.GetDirectoryName(path)!, basePath.GetString()!));
        if (seed.TryGetProperty("organization", out var name)) Name = name.GetString()!;
        if (seed.TryGetProperty("version", out var version)) Version = version.GetString()!;
        if (seed.TryGetProperty("users", out var users))
            foreach (var user in users.EnumerateObject()) Users[user.Name] = Guid.Parse(user.Value.GetString()!);
        if (seed.TryGetProperty("system", out var system)) SystemUserId = Users[system.GetString()!];
        if (seed.TryGetProperty("metadata", out var tables))
            foreach (var table in tables.EnumerateObject()) metadata[table.Name] = table.Value;
        if (seed.TryGetProperty("rows", out var rows))
            foreach (var table in rows.EnumerateObject())
                foreach (var row in table.Value.EnumerateArray())
                {
                    var entity = new Entity(table.Name);
                    foreach (var attribute in row.EnumerateObject()) entity[attribute.Name] = ReadValue(attribute.Name, attribute.Value);
                    Add(entity);
                }
    }

    /// <summary>
    /// Seed values: {"ref": table, "id": guid} is a lookup, {"option": n} a choice, {"date": text}
    /// a UTC date; a GUID under a name ending in "id" is a Guid.
    /// </summary>
    private static object ReadValue(string name, JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object when value.TryGetProperty("ref", out var table) => new EntityReference(table.GetString(), Guid.Parse(value.GetProperty("id").GetString()!)),
        JsonValueKind.Object when value.TryGetProperty("option", out var option) => new OptionSetValue(option.GetInt32()),
        JsonValueKind.Object when value.TryGetProperty("date", out var date) => DateTime.Parse(date.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        JsonValueKind.String when name.EndsWith("id", StringComparison.Ordinal) && Guid.TryParse(value.GetString(), out var guid) => guid,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number when value.TryGetInt32(out var number) => number,
        JsonValueKind.Number => value.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>Stores a row, its id taken from Entity.Id or its "&lt;table&gt;id" attribute, or new.</summary>
    public Guid Add(Entity entity)
    {
        var key = entity.LogicalName + "id";
        var id = entity.Id != Guid.Empty ? entity.Id : entity.Contains(key) && entity[key] is Guid guid ? guid : Guid.NewGuid();
        var row = new Entity(entity.LogicalName, id);
        foreach (var attribute in entity.Attributes) row[attribute.Key] = attribute.Value;
        row[key] = id;
        Rows(entity.LogicalName).Add(row);
        return id;
    }

    public List<Entity> Rows(string table)
    {
        if (!Tables.TryGetValue(table, out var rows)) Tables[table] = rows = new List<Entity>();
        return rows;
    }

    /// <summary>Personal views (userquery) are seen by their owner and by SYSTEM only.</summary>
    public bool CanSee(Entity row, Guid userId) =>
        row.LogicalName != "userquery" || userId == SystemUserId || row.GetAttributeValue<EntityReference>("ownerid")?.Id == userId;

    /// <summary>The tables that have metadata, with their display names and IsValidForAdvancedFind.</summary>
    public EntityMetadata[] GetEntities() => metadata.Select(table =>
    {
        var entity = new EntityMetadata { LogicalName = table.Key, DisplayName = Label(table.Value.GetProperty("label").GetString()) };
        SetHidden(entity, nameof(EntityMetadata.IsValidForAdvancedFind), (bool?)(table.Value.TryGetProperty("advancedFind", out var find) && find.GetBoolean()));
        return entity;
    }).ToArray();

    /// <summary>An attribute's metadata, of the subclass its type names; unknown ones fail as Dataverse does.</summary>
    public AttributeMetadata GetAttribute(string table, string name)
    {
        var seed = metadata.TryGetValue(table ?? "", out var entity) && entity.TryGetProperty("attributes", out var attributes)
            ? attributes.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(a => a!.Value.GetProperty("name").GetString() == name)
            : null;
        if (seed == null) throw new InvalidOperationException($"Could not find attribute '{name}' for entity '{table}'.");
        var type = seed.Value.GetProperty("type").GetString();
        var options = new OptionMetadataCollection(seed.Value.TryGetProperty("options", out var list)
            ? list.EnumerateObject().Select(o => new OptionMetadata(Label(o.Value.GetString()), int.Parse(o.Name, CultureInfo.InvariantCulture))).ToList()
            : new List<OptionMetadata>());
        AttributeMetadata attribute = type switch
        {
            "String" => new StringAttributeMetadata(),
            "Memo" => new MemoAttributeMetadata(),
            "Picklist" => new PicklistAttributeMetadata { OptionSet = new OptionSetMetadata(options) },
            "State" => new StateAttributeMetadata { OptionSet = new OptionSetMetadata(options) },
            "Status" => new StatusAttributeMetadata { OptionSet = new OptionSetMetadata(options) },
            "EntityName" => new EntityNameAttributeMetadata { OptionSet = new OptionSetMetadata(options) },
            "Boolean" => new BooleanAttributeMetadata(new BooleanOptionSetMetadata(options.Single(o => o.Value == 1), options.Single(o => o.Value == 0))),
            "DateTime" => new DateTimeAttributeMetadata(),
            "Lookup" or "Owner" or "Customer" => new LookupAttributeMetadata(),
            "Integer" => new IntegerAttributeMetadata(),
            "Decimal" => new DecimalAttributeMetadata(),
            "Money" => new MoneyAttributeMetadata(),
            "Double" => new DoubleAttributeMetadata(),
            "BigInt" => new BigIntAttributeMetadata(),
            _ => throw new NotSupportedException("Attribute type " + type),
        };
        attribute.LogicalName = name;
        attribute.DisplayName = Label(seed.Value.GetProperty("label").GetString());
        SetHidden(attribute, nameof(AttributeMetadata.AttributeType), (AttributeTypeCode?)Enum.Parse<AttributeTypeCode>(type!));
        SetHidden(attribute, nameof(AttributeMetadata.EntityLogicalName), table);
        SetHidden(attribute, nameof(AttributeMetadata.IsPrimaryName), (bool?)(seed.Value.TryGetProperty("primary", out var primary) && primary.GetBoolean()));
        return attribute;
    }

    private static Label Label(string text)
    {
        var label = new LocalizedLabel(text, 1033);
        return new Label(label, new[] { label });
    }

    /// <summary>Metadata that Dataverse fills in has no public setter in the SDK.</summary>
    private static void SetHidden(object target, string property, object value) =>
        target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance)!.SetValue(target, value);
}
