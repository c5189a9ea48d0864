using System;

namespace RALDEVEL.D365IconsAndTooltips.Shared
{
    /// <summary>
    /// Describes how the plug-in step is registered: the message, the primary entity, the stage
    /// and mode, the step name, the execution order and the isolation mode.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CrmPluginRegistrationAttribute : Attribute
    {
        public CrmPluginRegistrationAttribute(string message, string entityLogicalName, StageEnum stage, ExecutionModeEnum executionMode, string filteringAttributes, string stepName, int executionOrder, IsolationModeEnum isolationModel)
        {
            Message = message;
            EntityLogicalName = entityLogicalName;
            Stage = stage;
            ExecutionMode = executionMode;
            FilteringAttributes = filteringAttributes;
            StepName = stepName;
            ExecutionOrder = executionOrder;
            IsolationMode = isolationModel;
        }

        public string Message { get; }
        public string EntityLogicalName { get; }
        public StageEnum Stage { get; }
        public ExecutionModeEnum ExecutionMode { get; }
        public string FilteringAttributes { get; }
        public string StepName { get; }
        public int ExecutionOrder { get; }
        public IsolationModeEnum IsolationMode { get; }
        public PluginType PluginType { get; set; }
    }
}
