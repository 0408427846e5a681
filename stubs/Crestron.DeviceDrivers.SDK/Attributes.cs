// Stand-in for the Crestron device-driver SDK (no registry serves it): the attributes that
// ReflectedAttributeDriverEntity reads.
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }

        public string FriendlyName { get; set; }

        public DriverEntityValueType Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }

        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string Id { get; set; }

        public DriverEntityValueType Type { get; set; }
    }
}
