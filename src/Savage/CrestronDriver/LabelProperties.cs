/*
 * Exposes one driver property per label id, whose value is that label's text in the current
 * language. Register installs getters that call the strings factory on every read, so a language
 * switch needs no new registration. NotifyAll pushes every current text to listeners.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Savage.Core;

namespace EvvoNia.Savage.CrestronDriver
{
    /// <summary>The lbl* label properties: one per Strings.LabelIds id, in the current language.</summary>
    internal static class LabelProperties
    {
        public static void Register(Action<string, IDriverEntityProperty> add, Func<Strings> strings)
        {
            foreach (string id in Strings.LabelIds)
            {
                // The lambda captures the loop variable id, which is a fresh variable on each
                // foreach iteration, so each property reads its own label.
                add(id, new DynamicDefinitions.Property(owner => new DriverEntityValue(strings().Label(id))));
            }
        }

        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
        {
            foreach (string id in Strings.LabelIds)
            {
                notify(id, new DriverEntityValue(strings.Label(id)));
            }
        }
    }
}
