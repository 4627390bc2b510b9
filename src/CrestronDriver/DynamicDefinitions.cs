using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace EvvoNia.AAT.CrestronDriver
{
    /// <summary>
    /// Properties and commands whose definitions are built at run time, such as a selector
    /// whose options are the configured input names.
    /// </summary>
    internal static class DynamicDefinitions
    {
        private static readonly DriverEntityPropertyMetadata Presentation = new DriverEntityPropertyMetadata(false, true, false);

        /// <summary>A number property with its range, step and unit, read through a getter.</summary>
        public static PropertyInstance Number(string friendlyName, double minimum, double maximum, double step, string units,
            Func<object, double> read)
        {
            var definition = DriverEntityPropertyDefinition.Create(DriverEntityValueType.Number);
            definition.FriendlyName = friendlyName;
            definition.Minimum = minimum;
            definition.Maximum = maximum;
            definition.Step = step;
            definition.Units = units;
            return new DelegatePropertyInstance(definition, Presentation, (entity, _) => new DriverEntityValue(read(entity)));
        }

        /// <summary>A text property whose value is one of the options' keys.</summary>
        public static PropertyInstance Selector(string friendlyName, IList<KeyValuePair<string, string>> options,
            Func<object, string> read)
        {
            return new DelegatePropertyInstance(Choice(friendlyName, options), Presentation,
                (entity, _) => new DriverEntityValue(read(entity)));
        }

        /// <summary>A command whose one parameter is one of the options' keys, as text or a number.</summary>
        public static CommandInstance ChoiceCommand(string id, string friendlyName, string parameterName,
            IList<KeyValuePair<string, string>> options, Action<string> execute)
        {
            return new DelegateCommandInstance(friendlyName, Choice(parameterName, options),
                (entity, value) => execute(value.HasValue ? ConfigValues.ReadString(value.Value) : null));
        }

        private static DriverEntityPropertyDefinition Choice(string friendlyName, IList<KeyValuePair<string, string>> options)
        {
            var definition = DriverEntityPropertyDefinition.Create(DriverEntityValueType.Text);
            definition.FriendlyName = friendlyName;
            definition.Options = options;
            return definition;
        }
    }

    /// <summary>
    /// Serialises changes to run-time definitions, so a property and its command are swapped
    /// together.
    /// </summary>
    internal static class DefinitionLock
    {
        private static readonly object Gate = new object();

        public static IDisposable Enter()
        {
            Monitor.Enter(Gate);
            return new Release();
        }

        private sealed class Release : IDisposable
        {
            public void Dispose() => Monitor.Exit(Gate);
        }
    }
}
