namespace RALDEVEL.D365IconsAndTooltips.Shared
{
    /// <summary>Dataverse's stage numbers: ExecuteCustomAction compares context.Stage with them.</summary>
    public enum StageEnum
    {
        PostOperation = 40
    }

    public enum ExecutionModeEnum
    {
        Synchronous = 0
    }

    public enum IsolationModeEnum
    {
        Sandbox = 2
    }

    public enum PluginType
    {
        CustomAction
    }
}
