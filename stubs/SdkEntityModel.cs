// Stand-in for the control system's driver SDK (no registry serves it): the entity with its
// property and command tables, the command types, the page's two executors and the tile file.
using System;
using System.Collections.Generic;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public class CachedPropertyInstance
	{
		public CachedPropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
		{
			Definition = definition;
			Metadata = metadata;
		}

		public DriverEntityPropertyDefinition Definition { get; private set; }
		public DriverEntityPropertyMetadata Metadata { get; private set; }
		public DriverEntityValue? Value { get; set; }

		/// <summary>
		/// The current value of the property on the instance it was added with.
		/// </summary>
		public virtual DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup) { return Value; }
	}

	/// <summary>
	/// The tile's UiDefinition.xml, read once from the driver's data directory into a string property.
	/// </summary>
	public class UiDefinitionProperty : CachedPropertyInstance
	{
		private const string FileName = "UiDefinition.xml";

		private UiDefinitionProperty(string xml)
			: base(new DriverEntityPropertyDefinition(new DriverEntityLocalizedString("uiDefinition"), null,
					new DriverEntityTypeDefinition(DriverEntityValueType.String)),
				new DriverEntityPropertyMetadata(false, true, false))
		{
			Value = new DriverEntityValue(xml);
		}

		public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, IComponentLogger logger, LogEntryLevel level)
		{
			string path = System.IO.Path.Combine(directory ?? "", FileName);
			if (System.IO.File.Exists(path)) return new UiDefinitionProperty(System.IO.File.ReadAllText(path));

			const string message = "{0} not found in {1}";
			if (level == LogEntryLevel.Error) logger.Error(message, FileName, directory);
			else if (level == LogEntryLevel.Warning) logger.Warning(message, FileName, directory);
			else logger.Info(message, FileName, directory);
			return null;
		}
	}

	/// <summary>
	/// What AddCommand takes and the host runs with an arguments dictionary.
	/// </summary>
	public abstract class CommandInstance
	{
		public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args,
			Action<DriverEntityCommandResult> done);
	}

	public class DelegateCommandInstance : CommandInstance
	{
		public delegate void ExecuteMethod(string id, object instance, IDictionary<string, DriverEntityValue> args,
			EntityTypeLookup lookup, Action<DriverEntityCommandResult> done);

		private readonly ExecuteMethod _execute;

		public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
			ExecuteMethod execute, string[] parameterNames)
		{
			Id = id;
			_execute = execute;
		}

		public string Id { get; private set; }

		public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
			Action<DriverEntityCommandResult> done)
		{
			_execute(Id, instance, args, null, done);
		}
	}

	/// <summary>
	/// The page's buttons: "command" names a registered command, which runs with the other arguments.
	/// </summary>
	public class ExtensionDoCommandExecutor : CommandInstance
	{
		private readonly Func<string, CommandInstance> _getCommand;
		private readonly IComponentLogger _log;

		public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, IComponentLogger log)
		{
			_getCommand = getCommand;
			_log = log;
		}

		public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
			Action<DriverEntityCommandResult> done)
		{
			var rest = new Dictionary<string, DriverEntityValue>(args);
			rest.Remove("command");
			Run(instance, TextArgument(args, "command"), rest, done);
		}

		protected void Run(object instance, string commandId, IDictionary<string, DriverEntityValue> args,
			Action<DriverEntityCommandResult> done)
		{
			CommandInstance command = _getCommand(commandId);
			if (command == null) _log.Error("No command {0}: nothing runs", commandId);
			else command.Execute(instance, args, done);
		}

		protected static string TextArgument(IDictionary<string, DriverEntityValue> args, string name)
		{
			DriverEntityValue v;
			return args.TryGetValue(name, out v) ? v.GetValue<string>() : "";
		}
	}

	/// <summary>
	/// The page's inputs: runs the setter of "propertyName" ("newItem" gives "setNewItem") with its "value".
	/// </summary>
	public class ExtensionSetPropertyValueExecutor : ExtensionDoCommandExecutor
	{
		public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, IComponentLogger log)
			: base(getCommand, log)
		{
		}

		public override void Execute(object instance, IDictionary<string, DriverEntityValue> args,
			Action<DriverEntityCommandResult> done)
		{
			string name = TextArgument(args, "propertyName");
			var setterArgs = new Dictionary<string, DriverEntityValue>();
			DriverEntityValue value;
			if (args.TryGetValue("value", out value)) setterArgs["value"] = value;
			Run(instance, name.Length == 0 ? "" : "set" + char.ToUpperInvariant(name[0]) + name.Substring(1), setterArgs, done);
		}
	}

	/// <summary>
	/// Gathers property changes and hands them to the host, one batch at a time.
	/// </summary>
	public class PropertyChangeTracker
	{
		private readonly object _lock = new object();
		private List<KeyValuePair<string, DriverEntityValue>> _batch;
		private int _depth;

		/// <summary>
		/// Each batch of changes, in the order they were made.
		/// </summary>
		internal event Action<IList<KeyValuePair<string, DriverEntityValue>>> BatchReady;

		/// <summary>
		/// Changes made until the result is disposed go to the host as one batch; the stand-in gathers
		/// every batch the same way, whatever the option.
		/// </summary>
		public IDisposable StartBatchedUpdate(bool option)
		{
			lock (_lock)
			{
				if (_depth++ == 0) _batch = new List<KeyValuePair<string, DriverEntityValue>>();
			}
			return new BatchEnd(this);
		}

		internal void Changed(string id, DriverEntityValue value)
		{
			var change = new KeyValuePair<string, DriverEntityValue>(id, value);
			lock (_lock)
			{
				if (_depth > 0) { _batch.Add(change); return; }
			}
			Send(new List<KeyValuePair<string, DriverEntityValue>> { change });
		}

		private void End()
		{
			List<KeyValuePair<string, DriverEntityValue>> batch;
			lock (_lock)
			{
				if (--_depth > 0) return;
				batch = _batch;
				_batch = null;
			}
			if (batch.Count > 0) Send(batch);
		}

		private void Send(IList<KeyValuePair<string, DriverEntityValue>> batch)
		{
			var handler = BatchReady;
			if (handler != null) handler(batch);
		}

		private sealed class BatchEnd : IDisposable
		{
			private PropertyChangeTracker _tracker;

			public BatchEnd(PropertyChangeTracker tracker) { _tracker = tracker; }

			public void Dispose()
			{
				if (_tracker != null) _tracker.End();
				_tracker = null;
			}
		}
	}

	/// <summary>
	/// An entity: properties and commands by id, each with the instance it was added with.
	/// </summary>
	public class ReflectedAttributeDriverEntity : IDisposable
	{
		private readonly Dictionary<string, KeyValuePair<object, CachedPropertyInstance>> _properties =
			new Dictionary<string, KeyValuePair<object, CachedPropertyInstance>>();
		private readonly Dictionary<string, KeyValuePair<object, CommandInstance>> _commands =
			new Dictionary<string, KeyValuePair<object, CommandInstance>>();

		public ReflectedAttributeDriverEntity(string controllerId)
		{
			ControllerId = controllerId;
			PropertyChangeTracker = new PropertyChangeTracker();
		}

		public string ControllerId { get; private set; }
		public PropertyChangeTracker PropertyChangeTracker { get; private set; }

		public void AddProperty(object instance, string id, CachedPropertyInstance property)
		{
			_properties[id] = new KeyValuePair<object, CachedPropertyInstance>(instance, property);
		}

		public void AddCommand(object instance, string id, CommandInstance command)
		{
			_commands[id] = new KeyValuePair<object, CommandInstance>(instance, command);
		}

		public CommandInstance GetCommand(string id)
		{
			KeyValuePair<object, CommandInstance> entry;
			return _commands.TryGetValue(id, out entry) ? entry.Value : null;
		}

		/// <summary>
		/// Adds each public property of obj marked [EntityProperty] under its Id, read from obj.
		/// </summary>
		public void RegisterObjectWithAttributes(object obj)
		{
			foreach (PropertyInfo info in obj.GetType().GetProperties())
			{
				var attribute = (EntityPropertyAttribute)Attribute.GetCustomAttribute(info, typeof(EntityPropertyAttribute));
				if (attribute != null) AddProperty(obj, attribute.Id, new ReflectedProperty(info, attribute));
			}
		}

		public void NotifyPropertyChanged(string id, DriverEntityValue value) { PropertyChangeTracker.Changed(id, value); }

		public virtual void Dispose()
		{
		}

		internal bool Execute(string commandId, IDictionary<string, DriverEntityValue> args)
		{
			KeyValuePair<object, CommandInstance> entry;
			if (!_commands.TryGetValue(commandId, out entry)) return false;
			entry.Value.Execute(entry.Key, args, null);
			return true;
		}

		internal DriverEntityValue? GetPropertyValue(string id)
		{
			KeyValuePair<object, CachedPropertyInstance> entry;
			return _properties.TryGetValue(id, out entry) ? entry.Value.GetValue(entry.Key, null) : null;
		}

		private sealed class ReflectedProperty : CachedPropertyInstance
		{
			private readonly PropertyInfo _info;

			public ReflectedProperty(PropertyInfo info, EntityPropertyAttribute attribute)
				: base(new DriverEntityPropertyDefinition(new DriverEntityLocalizedString(attribute.Id), null,
						new DriverEntityTypeDefinition(attribute.Type)),
					new DriverEntityPropertyMetadata(false, true, false))
			{
				_info = info;
			}

			public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
			{
				object value = _info.GetValue(instance, null);
				if (value is bool) return new DriverEntityValue((bool)value);
				return new DriverEntityValue(value as string);
			}
		}
	}

	/// <summary>
	/// An entity joined with its configuration controller.
	/// </summary>
	public class ConfigurableDriverEntity
	{
		public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
			DataDrivenConfigurationController configurationController)
		{
			Entity = entity;
			ConfigurationController = configurationController;
		}

		public ReflectedAttributeDriverEntity Entity { get; private set; }
		public DataDrivenConfigurationController ConfigurationController { get; private set; }
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class EntityPropertyAttribute : Attribute
	{
		public string Id { get; set; }
		public DriverEntityValueType Type { get; set; }
	}
}
