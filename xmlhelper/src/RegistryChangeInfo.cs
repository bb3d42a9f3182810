using System.Collections.Generic;

namespace xmlhelper
{
    /// <summary>
    /// One registryChange node: the partition (and container) whose hive it edits, and its targets.
    /// </summary>
    public class RegistryChangeInfo
    {
        public PartitionType Partition { get; private set; }
        public string Container { get; private set; }
        public List<TargetInfo> TargetInfos { get; private set; }

        public RegistryChangeInfo(PartitionType partition, string container, List<TargetInfo> targets)
        {
            Partition = partition;
            Container = container;
            TargetInfos = targets;
        }
    }

    /// <summary>
    /// One target key: its hive and path, and the actions done on it.
    /// </summary>
    public class TargetInfo
    {
        public string Hive { get; private set; }
        public string Path { get; private set; }
        public List<ActionInfo> ActionInfos { get; private set; }

        public TargetInfo(string hive, string path, List<ActionInfo> actions)
        {
            Hive = hive;
            Path = path;
            ActionInfos = actions;
        }
    }

    /// <summary>
    /// One action on a target key and the registry objects it works on.
    /// </summary>
    public class ActionInfo
    {
        public string Name { get; private set; }
        public List<RegObjectInfo> ObjInfos { get; private set; }

        public ActionInfo(string name, List<RegObjectInfo> objInfos)
        {
            Name = name;
            ObjInfos = objInfos;
        }
    }

    /// <summary>
    /// One registry object (key or value) of an action.
    /// </summary>
    public class RegObjectInfo
    {
        public string Type { get; private set; }
        public string Name { get; private set; }
        public string Kind { get; private set; }
        public string Value { get; private set; }
        public string OldName { get; private set; }

        public RegObjectInfo(string type, string name, string kind, string value, string oldName)
        {
            Type = type;
            Name = name;
            Kind = kind;
            Value = value;
            OldName = oldName;
        }
    }
}
