// Stand-in for the Crestron device-driver SDK (no registry serves it): the value types and the
// driver resources, written from the driver's calls.
using System;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        Boolean,
        Number,
        String
    }

    /// <summary>A property or parameter value: a bool, a double or a string.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(bool value) : this(DriverEntityValueType.Boolean, value) { }

        public DriverEntityValue(double value) : this(DriverEntityValueType.Number, value) { }

        public DriverEntityValue(string value) : this(DriverEntityValueType.String, value ?? string.Empty) { }

        private DriverEntityValue(DriverEntityValueType type, object value)
        {
            Type = type;
            Value = value;
        }

        public DriverEntityValueType Type { get; }

        public object Value { get; }

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver: its loggers and the facts of the control system.</summary>
    public class DriverImplementationResources
    {
        public Action<string> Logger { get; set; }

        public Action<string> InitLogger { get; set; }

        public string Mac { get; set; }

        public string InstanceId { get; set; }

        public string SystemType { get; set; }

        public string SystemVersion { get; set; }

        public string ProjectName { get; set; }
    }
}
