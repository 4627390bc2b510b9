// Stand-in for the Crestron Device Drivers SDK (not the SDK itself): entity values and the
// attributes that a driver marks its properties and commands with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        Boolean,
        Number,
        Text,
        DeviceDictionary
    }

    /// <summary>A property value or command parameter: a bool, a text, a number or a dictionary of values.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(bool value) { Raw = value; }
        public DriverEntityValue(string value) { Raw = value; }
        public DriverEntityValue(double value) { Raw = value; }
        public DriverEntityValue(long value) { Raw = value; }
        public DriverEntityValue(IDictionary<string, DriverEntityValue?> entries) { Raw = entries; }

        internal object Raw { get; }

        /// <summary>The value as a T; throws when it holds another type.</summary>
        public T GetValue<T>()
        {
            if (Raw is T value)
                return value;
            throw new InvalidCastException("The value is a " + (Raw?.GetType().Name ?? "null") + ", not a " + typeof(T).Name + ".");
        }

        public override string ToString()
        {
            return Raw is IDictionary<string, DriverEntityValue?> entries
                ? "{" + string.Join(", ", entries.Select(e => e.Key + ": " + e.Value)) + "}"
                : Convert.ToString(Raw, CultureInfo.InvariantCulture);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    using Crestron.DeviceDrivers.EntityModel.Data;

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        /// <summary>Null takes the member's name with a lower-case first letter.</summary>
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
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

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }
}
