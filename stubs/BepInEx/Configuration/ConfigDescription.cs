// Stand-in for BepInEx's ConfigDescription: a setting's help text and the values it accepts.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>Null when any value of the type is accepted.</summary>
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("", null);
    }
}
