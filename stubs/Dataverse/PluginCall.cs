// Part of the Dataverse stand-in: the host's part of one call of the pl_HttpServices action. It gives
// the plug-in its execution context (inputs f and i, output o), an organization service factory over
// the in-memory organization, and a tracing service that writes to standard error.
using Microsoft.Xrm.Sdk;

namespace RALDEVEL.D365IconsAndTooltips.Dataverse;

public sealed class PluginCall : IServiceProvider, IOrganizationServiceFactory, ITracingService
{
    private readonly Organization organization;

    public PluginCall(Organization organization, Guid userId, string f, string i)
    {
        this.organization = organization;
        Context = new ExecutionContext
        {
            UserId = userId,
            InitiatingUserId = userId,
            OrganizationName = organization.Name,
        };
        Context.InputParameters["f"] = f;
        Context.InputParameters["i"] = i;
        Context.OutputParameters["o"] = null;
    }

    public ExecutionContext Context { get; }

    /// <summary>What the plug-in wrote to the o output.</summary>
    public string Output => Context.OutputParameters["o"] as string;

    public object GetService(Type serviceType) =>
        serviceType == typeof(IPluginExecutionContext) ? Context
        : serviceType == typeof(IOrganizationServiceFactory) || serviceType == typeof(ITracingService) ? this
        : null;

    public IOrganizationService CreateOrganizationService(Guid? userId) => new OrganizationService(organization, userId);

    public void Trace(string format, params object[] args) => Console.Error.WriteLine(args.Length == 0 ? format : string.Format(format, args));

    public sealed class ExecutionContext : IPluginExecutionContext
    {
        public int Stage { get; set; } = 40;
        public IPluginExecutionContext ParentContext => null;
        public int Mode { get; set; }
        public int IsolationMode => 2;
        public int Depth => 1;
        public string MessageName { get; set; } = "pl_HttpServices";
        public string PrimaryEntityName { get; set; } = "none";
        public Guid? RequestId { get; } = Guid.NewGuid();
        public string SecondaryEntityName => "none";
        public ParameterCollection InputParameters { get; } = new();
        public ParameterCollection OutputParameters { get; } = new();
        public ParameterCollection SharedVariables { get; } = new();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId => Guid.Empty;
        public Guid OrganizationId => Guid.Empty;
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId => Guid.Empty;
        public EntityImageCollection PreEntityImages { get; } = new();
        public EntityImageCollection PostEntityImages { get; } = new();
        public EntityReference OwningExtension => null;
        public Guid CorrelationId { get; } = Guid.NewGuid();
        public bool IsExecutingOffline => false;
        public bool IsOfflinePlayback => false;
        public bool IsInTransaction => true;
        public Guid OperationId { get; } = Guid.NewGuid();
        public DateTime OperationCreatedOn { get; } = DateTime.UtcNow;
    }
}
