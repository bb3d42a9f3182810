using System;
using System.Xml.Linq;
using TelemetryWrapper;

namespace SOSDataContract.CommonEvent
{
    /// <summary>
    /// A telemetry event telling what happened to one of the product's applications.
    /// </summary>
    public abstract class AppOperationBaseEvent
    {
        public enum Operation
        {
            SELF_UNINSTALL
        }

        private readonly Operation operation;

        protected AppOperationBaseEvent(Operation operation)
        {
            this.operation = operation;
        }

        /// <summary>
        /// Queues the event with the telemetry service, which tries to send it before returning.
        /// </summary>
        public void PostEvent()
        {
            TelemetryService.Instance.PostEvent(new XElement("Event",
                new XAttribute("Type", GetType().Name),
                new XAttribute("Operation", operation),
                new XAttribute("Id", Guid.NewGuid()),
                new XAttribute("Time", DateTime.UtcNow.ToString("o"))));
        }
    }

    public class AgentOperation : AppOperationBaseEvent
    {
        public AgentOperation(Operation operation) : base(operation) { }
    }

    public class PluginOperation : AppOperationBaseEvent
    {
        public PluginOperation(Operation operation) : base(operation) { }
    }

    public class HelpToolOperation : AppOperationBaseEvent
    {
        public HelpToolOperation(Operation operation) : base(operation) { }
    }
}
