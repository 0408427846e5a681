using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace EvvoNia.Savage.CrestronDriver
{
    /// <summary>
    /// Properties and commands built at run time: number levels, the input selector and its
    /// choice command. Getters take the owner entity.
    /// </summary>
    internal static class DynamicDefinitions
    {
        public static IDriverEntityProperty Number(string name, double min, double max, double step,
            string unit, Func<object, double> getter)
        {
            return new Property(owner => new DriverEntityValue(getter(owner)));
        }

        /// <summary>The value is the key of the selected option.</summary>
        public static IDriverEntityProperty Selector(string name,
            IEnumerable<KeyValuePair<string, string>> options, Func<object, string> getter)
        {
            return new Property(owner => new DriverEntityValue(getter(owner)));
        }

        /// <summary>One parameter, "value", handed to the handler as text.</summary>
        public static IDriverEntityCommand ChoiceCommand(string id, string name, string parameterName,
            IEnumerable<KeyValuePair<string, string>> options, Action<string> handler)
        {
            return new Command(handler);
        }

        internal sealed class Property : IDriverEntityProperty
        {
            private readonly Func<object, DriverEntityValue> _getter;

            public Property(Func<object, DriverEntityValue> getter)
            {
                _getter = getter;
            }

            public DriverEntityValue? GetValue(object owner, string id) => _getter(owner);
        }

        private sealed class Command : IDriverEntityCommand
        {
            private readonly Action<string> _handler;

            public Command(Action<string> handler)
            {
                _handler = handler;
            }

            public void Execute(IDictionary<string, object> parameters)
            {
                object value;
                parameters.TryGetValue("value", out value);
                _handler(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
