// Part of the Dataverse stand-in: the organization service, acting on the in-memory organization as
// one user. It answers the requests the plug-in sends; any other throws NotSupportedException.
using System.Text.Json;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace RALDEVEL.D365IconsAndTooltips.Dataverse;

public sealed class OrganizationService : IOrganizationService
{
    private readonly Organization organization;

    /// <summary>A null user is the SYSTEM user.</summary>
    public OrganizationService(Organization organization, Guid? userId)
    {
        this.organization = organization;
        UserId = userId ?? organization.SystemUserId;
    }

    public Guid UserId { get; }

    public Guid Create(Entity entity) => organization.Add(entity);

    public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
    {
        var query = new QueryExpression(entityName) { ColumnSet = columnSet ?? new ColumnSet(true) };
        query.Criteria.AddCondition(entityName + "id", ConditionOperator.Equal, id);
        return RetrieveMultiple(query).Entities.FirstOrDefault() ?? throw new InvalidOperationException($"{entityName} With Id = {id} Does Not Exist");
    }

    public EntityCollection RetrieveMultiple(QueryBase query) => Query.From(query).Run(organization, UserId);

    public void Update(Entity entity)
    {
        var key = entity.LogicalName + "id";
        var id = entity.Id != Guid.Empty ? entity.Id : entity.GetAttributeValue<Guid>(key);
        var row = Find(entity.LogicalName, id);
        foreach (var attribute in entity.Attributes) row[attribute.Key] = attribute.Value;
        row[key] = id;
    }

    public void Delete(string entityName, Guid id) => organization.Rows(entityName).Remove(Find(entityName, id));

    private Entity Find(string entityName, Guid id) =>
        organization.Rows(entityName).FirstOrDefault(r => r.Id == id && organization.CanSee(r, UserId))
        ?? throw new InvalidOperationException($"{entityName} With Id = {id} Does Not Exist");

    public OrganizationResponse Execute(OrganizationRequest request)
    {
        OrganizationResponse response;
        switch (request)
        {
            case RetrieveMultipleRequest retrieve:
                response = new RetrieveMultipleResponse();
                response.Results["EntityCollection"] = RetrieveMultiple(retrieve.Query);
                break;
            case RetrieveAttributeRequest attribute:
                response = new RetrieveAttributeResponse();
                response.Results["AttributeMetadata"] = organization.GetAttribute(attribute.EntityLogicalName, attribute.LogicalName);
                break;
            case RetrieveAllEntitiesRequest:
                response = new RetrieveAllEntitiesResponse();
                response.Results["EntityMetadata"] = organization.GetEntities();
                break;
            case RetrieveVersionRequest:
                response = new RetrieveVersionResponse();
                response.Results["Version"] = organization.Version;
                break;
            case AddSolutionComponentRequest add:
                response = new AddSolutionComponentResponse();
                response.Results["id"] = Create(new Entity("solutioncomponent")
                {
                    ["objectid"] = add.ComponentId,
                    ["componenttype"] = new OptionSetValue(add.ComponentType),
                    ["solutionid"] = Solution(add.SolutionUniqueName).ToEntityReference(),
                });
                break;
            case RemoveSolutionComponentRequest remove:
                var solutionId = Solution(remove.SolutionUniqueName).Id;
                organization.Rows("solutioncomponent").RemoveAll(c => c.GetAttributeValue<Guid>("objectid") == remove.ComponentId
                    && c.GetAttributeValue<OptionSetValue>("componenttype")?.Value == remove.ComponentType
                    && c.GetAttributeValue<EntityReference>("solutionid")?.Id == solutionId);
                response = new RemoveSolutionComponentResponse();
                break;
            case PublishXmlRequest publish:
                organization.Published.Add(publish.ParameterXml);
                response = new PublishXmlResponse();
                break;
            case { RequestName: "RemoveActiveCustomizations" }:
                RemoveActiveCustomizations((string)request["SolutionComponentName"], (Guid)request["ComponentId"]);
                response = new OrganizationResponse { ResponseName = request.RequestName };
                break;
            default:
                throw new NotSupportedException("The Dataverse stand-in does not answer " + (request.RequestName ?? request.GetType().Name) + ".");
        }
        return response;
    }

    private Entity Solution(string uniqueName) =>
        organization.Rows("solution").FirstOrDefault(s => Query.Same(s["uniquename"], uniqueName))
        ?? throw new InvalidOperationException($"Solution '{uniqueName}' does not exist.");

    /// <summary>
    /// Drops the component's "Active" layer; the saved query takes the layoutxml of the layer
    /// below, which msdyn_componentjson holds as {"Attributes":[{"Key":"layoutxml","Value":…}]}.
    /// </summary>
    private void RemoveActiveCustomizations(string componentName, Guid componentId)
    {
        var layers = organization.Rows("msdyn_componentlayer")
            .Where(l => Query.Same(l["msdyn_solutioncomponentname"], componentName) && Query.Same(l["msdyn_componentid"], componentId))
            .OrderBy(l => l.GetAttributeValue<int>("msdyn_order")).ToList();
        var active = layers.FirstOrDefault(l => l.GetAttributeValue<string>("msdyn_solutionname") == "Active")
            ?? throw new InvalidOperationException("The component has no active layer.");
        organization.Rows("msdyn_componentlayer").Remove(active);
        var below = layers.FirstOrDefault(l => l != active);
        var view = organization.Rows(componentName.ToLowerInvariant()).FirstOrDefault(v => v.Id == componentId);
        if (below == null || view == null) return;
        foreach (var attribute in JsonDocument.Parse(below.GetAttributeValue<string>("msdyn_componentjson")).RootElement.GetProperty("Attributes").EnumerateArray())
            if (attribute.GetProperty("Key").GetString() == "layoutxml")
                view["layoutxml"] = attribute.GetProperty("Value").GetString();
    }

    public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
        throw new NotSupportedException("Associate");

    public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
        throw new NotSupportedException("Disassociate");
}
