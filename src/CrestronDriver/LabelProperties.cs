/*
 * Publishes localised label text as entity properties and provides tolerant readers for
 * configuration values. Register adds one text property per id in Strings.LabelIds whose text is
 * looked up at read time through a strings provider, and NotifyAll pushes each label's current
 * text. ConfigValues tries several stored types in turn and returns null or a fallback instead of
 * throwing.
 */
using System;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.AAT.Core;

namespace EvvoNia.AAT.CrestronDriver
{
    /// <summary>
    /// Exposes each localised label as a read-only text property, one per label id, resolved
    /// from the current language's strings whenever it is read.
    /// </summary>
    internal static class LabelProperties
    {
        public static void Register(Action<string, PropertyInstance> addProperty, Func<Strings> strings)
        {
            var presentation = new DriverEntityPropertyMetadata(false, true, false);

            foreach (var id in Strings.LabelIds)
            {
                var definition = DriverEntityPropertyDefinition.Create(DriverEntityValueType.Text);

                // The lambda calls strings() on each read, so the current language is used; each
                // iteration captures its own id.
                addProperty(id, new DelegatePropertyInstance(definition, presentation,
                    (_, __) => new DriverEntityValue(strings().Label(id))));
            }
        }

        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
        {
            foreach (var id in Strings.LabelIds)
                notify(id, new DriverEntityValue(strings.Label(id)));
        }
    }

    internal static class ConfigValues
    {
        public static string ReadString(DriverEntityValue value)
        {
            // Tries string first, then a number formatted invariantly, e.g. 12.5 becomes "12.5";
            // null if neither read works.
            try { return value.GetValue<string>(); } catch { }
            try { return Convert.ToString(value.GetValue<double>(), System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        public static int ReadInt(DriverEntityValue value, int fallback)
        {
            // Tries a long, then a double rounded half-to-even (2.5 gives 2), then invariant
            // integer text; anything else yields the fallback.
            try { return (int)value.GetValue<long>(); } catch { }
            try { return (int)Math.Round(value.GetValue<double>()); } catch { }
            try { return int.TryParse(value.GetValue<string>(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback; }
            catch { return fallback; }
        }
    }
}
