// Stand-in for Ixdalin.BIS.CommonRequirements, the BIS command classes: they
// keep in memory what the module gives them.
using System.Collections.Generic;
using Ixdalin.BIS.CommonRequirementsInterfaces;

namespace Ixdalin.BIS.CommonRequirementsInterfaces
{
    public enum CommandParameterType
    {
        String
    }
}

namespace Ixdalin.BIS.CommonRequirementsImpl
{
    public class CommandValue
    {
        public string Address { get; set; }

        public List<(string Name, string DisplayName, string Description, CommandParameterType Type, object Value)> Parameters { get; } = new List<(string, string, string, CommandParameterType, object)>();

        public void AddParameter(string name, string displayName, string description, CommandParameterType type, object value)
        {
            Parameters.Add((name, displayName, description, type, value));
        }
    }

    public class Command : CommandValue
    {
        public Command(string name, string displayName, string description)
        {
            Name = name;
            DisplayName = displayName;
            Description = description;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public string Description { get; }

        public string OpcServerClass { get; set; }
    }
}
