/*
 * Extension methods that write plug-in diagnostics to the platform's trace log, one Trace call per
 * line written.
 */
using Microsoft.Xrm.Sdk;

namespace RALDEVEL.D365IconsAndTooltips.Shared
{
    public static class TracingExtensions
    {
        public static void DebugMessage(this ITracingService tracing, string message)
        {
            // Passing the message as an argument rather than as the format keeps any braces in it
            // from being read as placeholders.
            tracing.Trace("{0}", message);
        }

        /// <summary>
        /// Writes the message, stage, mode, user ids and each input parameter of the call.
        /// </summary>
        public static void DebugContext(this ITracingService tracing, IPluginExecutionContext context)
        {
            tracing.Trace("Message: {0}, Stage: {1}, Mode: {2}, UserId: {3}, InitiatingUserId: {4}", context.MessageName, context.Stage, context.Mode, context.UserId, context.InitiatingUserId);
            foreach (var parameter in context.InputParameters)
            {
                // Each value is formatted by ToString, so a null value prints as empty.
                tracing.Trace("Input {0}: {1}", parameter.Key, parameter.Value);
            }
        }
    }
}
