// Stand-in for the host agent's SDK (Torritix.*), which cannot be had here: only the members that
// the plug-in in src/ calls, in the namespaces that it names.
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using System;
using System.Collections.Generic;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// What the agent hands the plug-in's constructor.
    /// </summary>
    public interface IAgent
    {
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>
    /// Marks the class that the agent creates as a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
        }
    }

    /// <summary>
    /// Marks the method that the agent calls to collect items.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CollectionMethodAttribute : Attribute
    {
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseCollectorPlugin
    {
        protected readonly IDtpLog _log;

        protected BaseCollectorPlugin(string logId)
        {
            _log = new StandardErrorLog(logId);
        }

        private sealed class StandardErrorLog : IDtpLog
        {
            private readonly string _logId;

            public StandardErrorLog(string logId)
            {
                _logId = logId;
            }

            public IDtpLog Debug(string message) => Write("Debug", message);

            public IDtpLog Error(string message) => Write("Error", message);

            private IDtpLog Write(string level, string message)
            {
                Console.Error.WriteLine($"[{_logId}] {level}: {message}");
                return this;
            }
        }
    }
}

namespace Torritix.TechHub.Common
{
    public class CollectionDatatypeItem<T>
    {
        public CollectionDatatypeItem(T data, ItemId itemId, DateTimeOffset collectionTime)
        {
            Data = data;
            ItemId = itemId;
            CollectionTime = collectionTime;
        }

        public T Data { get; }
        public ItemId ItemId { get; }
        public DateTimeOffset CollectionTime { get; }
    }
}

namespace Torritix.TechHub.Datatypes
{
    public class SmartCardReaderData
    {
        public string Name { get; set; }
        public string DeviceName { get; set; }
        public string DeviceInstanceId { get; set; }
        public string DeviceDescription { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string Model { get; set; }
        public string DeviceType { get; set; }
        public List<string> Capability { get; } = new();
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>
    /// An item's id; two ids with the same text are equal.
    /// </summary>
    public sealed record ItemId(string Id)
    {
        public static readonly ItemId All = new("*");

        public bool IsAll => this == All;

        public override string ToString() => Id;
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Debug(string message);
        IDtpLog Error(string message);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public abstract class DebugExProperty
    {
        protected DebugExProperty(IDtpLog log)
        {
        }
    }
}
