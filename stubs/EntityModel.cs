// Stand-in for the control system's driver SDK (no registry serves it): the driver's log, written
// to the console with its level and prefix, and the configuration errors type.
using System;

namespace Crestron.DeviceDrivers.EntityModel
{
	public interface IComponentLogger
	{
		void Error(string format, params object[] args);
		void Warning(string format, params object[] args);
		void Info(string format, params object[] args);
	}

	/// <summary>
	/// What applying configuration items reports back; the driver always returns null (no errors).
	/// </summary>
	public class ConfigurationItemErrors
	{
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
	public enum LogEntryLevel
	{
		Info,
		Warning,
		Error
	}

	/// <summary>
	/// Writes each line as "[Level] prefixname: text" to the console.
	/// </summary>
	public class ComponentLogger : IComponentLogger
	{
		private readonly string _prefix;
		private readonly string _name;

		public ComponentLogger(string prefix, string name)
		{
			_prefix = prefix;
			_name = name;
		}

		public IComponentLogger GetComponentLogger(string prefix, string name) { return new ComponentLogger(prefix, name); }

		public void Error(string format, params object[] args) { Write(LogEntryLevel.Error, format, args); }

		public void Warning(string format, params object[] args) { Write(LogEntryLevel.Warning, format, args); }

		public void Info(string format, params object[] args) { Write(LogEntryLevel.Info, format, args); }

		private void Write(LogEntryLevel level, string format, object[] args)
		{
			Console.WriteLine("[{0}] {1}{2}: {3}", level, _prefix, _name, string.Format(format, args));
		}
	}
}
