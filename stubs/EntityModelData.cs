// Stand-in for the control system's driver SDK (no registry serves it): the values and the plain
// definition types that the driver builds, each holding what its constructor gets.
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
		public DriverEntityLocalizedString(string text, string resourceKey = null) { Text = text; ResourceKey = resourceKey; }
		public string Text { get; private set; }
		public string ResourceKey { get; private set; }
	}

	public class DriverEntityTypeDefinition
	{
		public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType = default(DriverEntityValueType))
		{
			Type = type;
			ItemType = itemType;
		}

		public DriverEntityValueType Type { get; private set; }
		public DriverEntityValueType ItemType { get; private set; }
	}

	public class DriverEntityParameterDefinition
	{
		public DriverEntityParameterDefinition(DriverEntityLocalizedString name, DriverEntityLocalizedString description,
			DriverEntityTypeDefinition type)
		{
			Name = name;
			Description = description;
			Type = type;
		}

		public DriverEntityLocalizedString Name { get; private set; }
		public DriverEntityLocalizedString Description { get; private set; }
		public DriverEntityTypeDefinition Type { get; private set; }
	}

	public class DriverEntityPropertyDefinition
	{
		public DriverEntityPropertyDefinition(DriverEntityLocalizedString name, DriverEntityLocalizedString description,
			DriverEntityTypeDefinition type)
		{
			Name = name;
			Description = description;
			Type = type;
		}

		public DriverEntityLocalizedString Name { get; private set; }
		public DriverEntityLocalizedString Description { get; private set; }
		public DriverEntityTypeDefinition Type { get; private set; }
	}

	public class DriverEntityPropertyMetadata
	{
		public DriverEntityPropertyMetadata(bool isSettable, bool isObservable, bool isProgrammable)
		{
			IsSettable = isSettable;
			IsObservable = isObservable;
			IsProgrammable = isProgrammable;
		}

		public bool IsSettable { get; private set; }
		public bool IsObservable { get; private set; }
		public bool IsProgrammable { get; private set; }
	}

	public class DriverEntityCommandDefinition
	{
		public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
			DriverEntityTypeDefinition resultType, DriverEntityLocalizedString description, DriverEntityLocalizedString name)
		{
			Parameters = parameters;
			ResultType = resultType;
			Description = description;
			Name = name;
		}

		public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; private set; }
		public DriverEntityTypeDefinition ResultType { get; private set; }
		public DriverEntityLocalizedString Description { get; private set; }
		public DriverEntityLocalizedString Name { get; private set; }
	}

	public class DriverEntityCommandMetadata
	{
		public DriverEntityCommandMetadata(bool isProgrammable, bool isHidden)
		{
			IsProgrammable = isProgrammable;
			IsHidden = isHidden;
		}

		public bool IsProgrammable { get; private set; }
		public bool IsHidden { get; private set; }
	}

	public class DriverEntityCommandResult
	{
		public DriverEntityCommandResult(bool hasResult, DriverEntityValue? result)
		{
			HasResult = hasResult;
			Result = result;
		}

		public bool HasResult { get; private set; }
		public DriverEntityValue? Result { get; private set; }
	}

	/// <summary>
	/// Resolves entity types for a command; the drivers here need none, so the host hands on null.
	/// </summary>
	public class EntityTypeLookup
	{
	}
}
