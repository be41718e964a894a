// Stand-in for the control system's driver SDK (no registry serves it): the values, and the
// definition types that the driver builds; the stand-in host reads no definition, so they keep nothing.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	public enum DriverEntityValueType
	{
		String,
		Boolean
	}

	/// <summary>
	/// A property or argument value: a string or a bool.
	/// </summary>
	public struct DriverEntityValue
	{
		private readonly object _value;

		public DriverEntityValue(string value) { _value = value; }

		public DriverEntityValue(bool value) { _value = value; }

		/// <summary>
		/// Returns the value when it is a T, and throws otherwise.
		/// </summary>
		public T GetValue<T>()
		{
			if (_value is T) return (T)_value;
			throw new InvalidCastException("The value is not a " + typeof(T).Name);
		}
	}

	public class DriverEntityLocalizedString
	{
		public DriverEntityLocalizedString(string text, string resourceKey = null) { }
	}

	public class DriverEntityTypeDefinition
	{
		public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType = default(DriverEntityValueType)) { }
	}

	public class DriverEntityParameterDefinition
	{
		public DriverEntityParameterDefinition(DriverEntityLocalizedString name, DriverEntityLocalizedString description,
			DriverEntityTypeDefinition type) { }
	}

	public class DriverEntityPropertyDefinition
	{
		public DriverEntityPropertyDefinition(DriverEntityLocalizedString name, DriverEntityLocalizedString description,
			DriverEntityTypeDefinition type) { }
	}

	public class DriverEntityPropertyMetadata
	{
		public DriverEntityPropertyMetadata(bool isSettable, bool isObservable, bool isProgrammable) { }
	}

	public class DriverEntityCommandDefinition
	{
		public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
			DriverEntityTypeDefinition resultType, DriverEntityLocalizedString description, DriverEntityLocalizedString name) { }
	}

	public class DriverEntityCommandMetadata
	{
		public DriverEntityCommandMetadata(bool isProgrammable, bool isHidden) { }
	}

	public class DriverEntityCommandResult
	{
		public DriverEntityCommandResult(bool hasResult, DriverEntityValue? result) { }
	}

	/// <summary>
	/// Resolves entity types for a command; the drivers here need none, so the host hands on null.
	/// </summary>
	public class EntityTypeLookup
	{
	}
}
