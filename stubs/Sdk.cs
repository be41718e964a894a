// Stand-in for the control system's driver SDK (no registry serves it): what the host loads and
// holds, the driver's resources and the configuration controller.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
	/// <summary>
	/// What the host sets before it creates a driver.
	/// </summary>
	public class DriverControllerCreationArgs
	{
		public string DriverId { get; set; }
		public string DriverDataDirectoryPath { get; set; }
	}

	public abstract class DriverAssemblyEntryPoint
	{
		public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
	}

	public class DriverImplementationResources
	{
		public ComponentLogger Logger { get; private set; }
		public IComponentLogger InitLogger { get; private set; }

		public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPointType)
		{
			var logger = new ComponentLogger("", args.DriverId);
			return new DriverImplementationResources
			{
				Logger = logger,
				InitLogger = logger.GetComponentLogger("INIT - ", entryPointType.Name)
			};
		}
	}

	/// <summary>
	/// What the host holds for one driver: it runs the root entity's commands, reads its properties,
	/// applies configuration and receives the property changes.
	/// </summary>
	public abstract class DriverController : IDisposable
	{
		private readonly ConfigurableDriverEntity _root;

		protected DriverController(ConfigurableDriverEntity root) { _root = root; }

		/// <summary>
		/// Each batch of property changes, in the order they were made.
		/// </summary>
		public event Action<IList<KeyValuePair<string, DriverEntityValue>>> PropertiesChanged
		{
			add { _root.Entity.PropertyChangeTracker.BatchReady += value; }
			remove { _root.Entity.PropertyChangeTracker.BatchReady -= value; }
		}

		/// <summary>
		/// Runs a command of the root entity; false when there is no command with that id.
		/// </summary>
		public bool ExecuteCommand(string commandId, IDictionary<string, DriverEntityValue> args)
		{
			return _root.Entity.Execute(commandId, args);
		}

		/// <summary>
		/// The current value of a property, or null when there is no property with that id.
		/// </summary>
		public DriverEntityValue? GetPropertyValue(string propertyId) { return _root.Entity.GetPropertyValue(propertyId); }

		public ConfigurationItemErrors ApplyConfiguration(string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			return _root.ConfigurationController.ApplyConfiguration(stepId, values);
		}

		public void Dispose() { _root.Entity.Dispose(); }
	}

	public class DispatchingDeviceController : DriverController
	{
		public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object transport)
			: base(root)
		{
		}
	}

	public class DataDrivenConfigurationControllerArgs
	{
		public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
			DriverImplementationResources resources, string controllerId)
		{
			return new DataDrivenConfigurationControllerArgs();
		}
	}

	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction
		{
			Apply,
			GetCurrentValue
		}

		/// <summary>
		/// Applies the configuration values that the installer set.
		/// </summary>
		public abstract ConfigurationItemErrors ApplyConfiguration(string stepId, IDictionary<string, DriverEntityValue?> values);
	}

	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

		public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
			Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
			Delegate validate, Delegate cancel)
		{
			_apply = apply;
		}

		public override ConfigurationItemErrors ApplyConfiguration(string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			return _apply(ApplyConfigurationAction.Apply, stepId, values);
		}
	}
}
