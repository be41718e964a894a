/*
 * Registers text and boolean properties and parameterised commands with the host through callbacks
 * supplied by the owner, then pushes later value changes back through a notify callback. Each
 * property's cached value is paired with a change key made of a type prefix plus the value, so a
 * push whose key matches the previous one is dropped without notifying. Notifications go out only
 * after Registered is set; before that, pushes just update the cached values, and Repush can send
 * a cached value later. Every command runs its handler, logs any exception it throws, and then
 * reports completion when a completion callback is given.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace GalmeVia.UITiles.ToDoList
{
    public class RuntimeUi
    {
        /// <summary>
        /// Host hooks: _addProperty and _addCommand publish definitions, and _notify sends a new
        /// value for a property id.
        /// </summary>
        private readonly Action<string, CachedPropertyInstance> _addProperty;
        private readonly Action<string, DelegateCommandInstance> _addCommand;
        private readonly Action<string, DriverEntityValue> _notify;
        private readonly IComponentLogger _log;

        /// <summary>
        /// Holds every property made by Add, keyed by id; Push and Repush ignore any id that is not
        /// in it.
        /// </summary>
        private readonly Dictionary<string, CachedPropertyInstance> _props = new Dictionary<string, CachedPropertyInstance>();
        /// <summary>
        /// The change key of the last cached value per id, for example "b:True" for a bool, used to
        /// skip pushes that repeat the same value.
        /// </summary>
        private readonly Dictionary<string, string> _last = new Dictionary<string, string>();
        /// <summary>
        /// Guards _last, the cached property values and the order of notifications in Push.
        /// </summary>
        private readonly object _lock = new object();

        public RuntimeUi(IComponentLogger log,
            Action<string, CachedPropertyInstance> addProperty,
            Action<string, DelegateCommandInstance> addCommand,
            Action<string, DriverEntityValue> notify)
        {
            _log = log;
            _addProperty = addProperty;
            _addCommand = addCommand;
            _notify = notify;
        }

        /// <summary>
        /// Until the owner sets this, Push caches values silently and Repush does nothing.
        /// </summary>
        public bool Registered { get; set; }

        public void AddText(string id, string value)
        {
            // The "s:" and "b:" prefixes keep text and bool change keys distinct even when their
            // strings match.
            Add(id, new DriverEntityTypeDefinition(DriverEntityValueType.String, default(DriverEntityValueType)),
                new DriverEntityValue(value), "s:" + value);
        }

        public void AddBool(string id, bool value)
        {
            Add(id, new DriverEntityTypeDefinition(DriverEntityValueType.Boolean, default(DriverEntityValueType)),
                new DriverEntityValue(value), "b:" + value);
        }

        public void AddSetter(string propertyId, DriverEntityValueType type, Action<DriverEntityValue> action)
        {
            // A propertyId of "title" gives the command id "setTitle"; propertyId must be
            // non-empty because its first character is read.
            string commandId = "set" + char.ToUpperInvariant(propertyId[0]) + propertyId.Substring(1);
            var parameter = new DriverEntityParameterDefinition(
                new DriverEntityLocalizedString("Value", null), null,
                new DriverEntityTypeDefinition(type, default(DriverEntityValueType)));
            var definition = new DriverEntityCommandDefinition(
                new Dictionary<string, DriverEntityParameterDefinition> { { "value", parameter } }, null, null,
                new DriverEntityLocalizedString("Set " + propertyId, null));
            // Setter commands are not programmable, and the action runs only when a "value"
            // argument is present; otherwise the command completes without calling it.
            AddExecutable(commandId, definition, false, new[] { "value" }, args =>
            {
                DriverEntityValue v;
                if (args != null && args.TryGetValue("value", out v)) action(v);
            });
        }

        public void AddPageCommand(string commandId, Action action)
        {
            var definition = new DriverEntityCommandDefinition(
                new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
                new DriverEntityLocalizedString(commandId, null));
            // Page commands take no parameters and ignore whatever argument dictionary arrives.
            AddExecutable(commandId, definition, false, new string[0], a => action());
        }

        public void AddAction(string commandId, string name,
            Dictionary<string, DriverEntityParameterDefinition> parameters,
            Action<IDictionary<string, DriverEntityValue>> action)
        {
            var definition = new DriverEntityCommandDefinition(
                parameters ?? new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
                new DriverEntityLocalizedString(name, null));
            // Parameter names follow the dictionary's key enumeration order; null parameters give
            // an empty definition and an empty name list.
            string[] names = parameters != null ? new List<string>(parameters.Keys).ToArray() : new string[0];
            // Only commands added here are marked programmable; setters and page commands are not.
            AddExecutable(commandId, definition, true, names, action);
        }

        private void AddExecutable(string commandId, DriverEntityCommandDefinition definition, bool programmable,
            string[] parameterNames, Action<IDictionary<string, DriverEntityValue>> action)
        {
            var executeMethod = new DelegateCommandInstance.ExecuteMethod(
                delegate(string id, object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup,
                    Action<DriverEntityCommandResult> done)
                {
                    // The exception is logged with the command id and message and not rethrown, so
                    // the completion callback below still runs.
                    try { action(args); }
                    catch (Exception ex) { _log.Error("{0} FAILED: {1}", id, ex.Message); }
                    // The same result is reported whether or not the handler threw.
                    if (done != null) done(new DriverEntityCommandResult(false, null));
                });

            _addCommand(commandId, new DelegateCommandInstance(commandId, definition,
                new DriverEntityCommandMetadata(programmable, false), executeMethod, parameterNames));
        }

        public void PushText(string id, string value)
        {
            // Null becomes empty text, so the change key is "s:" and the cached value is never
            // null.
            value = value ?? "";
            Push(id, new DriverEntityValue(value), "s:" + value);
        }

        public void PushBool(string id, bool value) { Push(id, new DriverEntityValue(value), "b:" + value); }

        public void Repush(string id)
        {
            CachedPropertyInstance property;
            // Resends the cached value as is, bypassing the duplicate check in Push; nothing is
            // sent before registration, for unknown ids, or when no value is cached.
            if (Registered && _props.TryGetValue(id, out property) && property.Value != null)
                _notify(id, property.Value.Value);
        }

        public static string TextArg(DriverEntityValue value)
        {
            // Any failure to read the value as a string yields empty text.
            try { return value.GetValue<string>(); } catch { }
            return "";
        }

        public static bool BoolArg(DriverEntityValue value)
        {
            try { return value.GetValue<bool>(); } catch { }
            // The text fallback accepts only the exact lowercase "true", so "True" or "1" give
            // false.
            return TextArg(value) == "true";
        }

        private void Add(string id, DriverEntityTypeDefinition type, DriverEntityValue initial, string key)
        {
            var property = new CachedPropertyInstance(
                new DriverEntityPropertyDefinition(new DriverEntityLocalizedString(id, null), null, type),
                new DriverEntityPropertyMetadata(false, true, false));
            property.Value = initial;
            _addProperty(id, property);
            _props[id] = property;
            // Seeds the change key with the initial value, so a later push of that same value
            // sends nothing.
            _last[id] = key;
        }

        private void Push(string id, DriverEntityValue value, string key)
        {
            CachedPropertyInstance property;
            // This lookup sits outside the lock because _props is written only by Add.
            if (!_props.TryGetValue(id, out property)) return;
            lock (_lock)
            {
                string current;
                if (_last.TryGetValue(id, out current) && current == key) return;
                _last[id] = key;
                property.Value = value;
                // Notify runs inside the lock so panels get the values in the order they were cached.
                if (Registered) _notify(id, value);
            }
        }
    }
}
