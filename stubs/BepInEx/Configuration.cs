// Stand-in for BepInEx.Configuration (the mod loader is not available here): a ConfigFile that binds
// entries with defaults, descriptions and clamped ranges, raises SettingChanged, and reads and writes
// the INI-like .cfg file ([Section], "## description", "# Setting type/Default value/Acceptable value
// range" comments, "Key = Value"), culture-invariant. Entries read but not bound are kept and written
// back unchanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
		readonly Dictionary<(string Section, string Key), string> orphaned = new Dictionary<(string, string), string>();
		readonly BepInPlugin owner;
		bool loading;

		public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
		{
			ConfigFilePath = Path.GetFullPath(configPath);
			owner = ownerMetadata;
			if (File.Exists(ConfigFilePath)) Reload();
			else if (saveOnInit) Save();
		}

		public string ConfigFilePath { get; }
		public bool SaveOnConfigSet { get; set; } = true;
		public int Count => entries.Count;

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
			=> Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>
		/// Unlike BepInEx, this stub binds any section, key and type. The library's Bind throws
		/// ArgumentException when a section or key holds a character it forbids, and when its TOML
		/// converter cannot handle the setting type.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
			var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
			entries.Add((section, key), entry);
			// A value already in the file wins over the default.
			if (orphaned.Remove((section, key), out string text)) entry.SetSerialized(text);
			if (SaveOnConfigSet) Save();
			return entry;
		}

		public void Reload()
		{
			orphaned.Clear();
			string section = "";
			loading = true;
			try
			{
				foreach (string raw in File.ReadAllLines(ConfigFilePath))
				{
					string line = raw.Trim();
					if (line.Length == 0 || line.StartsWith("#")) continue;
					if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
					int eq = line.IndexOf('=');
					if (eq < 0) continue;
					var id = (section, line.Substring(0, eq).Trim());
					string value = line.Substring(eq + 1).Trim();
					if (entries.TryGetValue(id, out ConfigEntryBase entry)) entry.SetSerialized(value);
					else orphaned[id] = value;
				}
			}
			finally { loading = false; }
		}

		public void Save()
		{
			var text = new StringBuilder();
			if (owner != null)
				text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine()
					.Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();
			var keys = entries.Keys.Concat(orphaned.Keys);
			foreach (var section in keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				text.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
				foreach (var id in section.OrderBy(k => k.Key, StringComparer.Ordinal))
				{
					string value;
					if (entries.TryGetValue(id, out ConfigEntryBase entry))
					{
						entry.WriteComments(text);
						value = Write(entry.BoxedValue);
					}
					else value = orphaned[id];
					text.Append(id.Key).Append(" = ").Append(value).AppendLine().AppendLine();
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
		}

		internal void OnSettingChanged()
		{
			if (SaveOnConfigSet && !loading) Save();
		}

		internal static string Write(object value) => value switch
		{
			null => "",
			bool b => b ? "true" : "false",
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			_ => value.ToString()
		};

		internal static object Read(string text, Type type)
		{
			if (type == typeof(string)) return text;
			if (type.IsEnum) return Enum.Parse(type, text, true);
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	public abstract class ConfigEntryBase
	{
		internal readonly ConfigFile File;
		internal readonly string Section, Key;
		internal readonly Type SettingType;
		internal readonly object DefaultValue;
		internal readonly ConfigDescription Description;

		internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
		{
			File = file; Section = section; Key = key; SettingType = settingType; DefaultValue = defaultValue;
			Description = description ?? new ConfigDescription("");
		}

		internal abstract object BoxedValue { get; set; }

		internal object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

		/// <summary>
		/// This stub catches and logs only format, argument, overflow and cast errors, and writes
		/// to the console; any other exception thrown while parsing propagates. BepInEx catches
		/// every parse failure, logs a warning through its own logger and keeps the old value.
		/// </summary>
		internal void SetSerialized(string text)
		{
			// A value that does not parse keeps the current one, as the loader does.
			try { BoxedValue = ConfigFile.Read(text, SettingType); }
			catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
			{ Console.WriteLine($"[Warning:BepInEx] Config value of {Section}.{Key} could not be read ({text}), kept {ConfigFile.Write(BoxedValue)}."); }
		}

		internal void WriteComments(StringBuilder text)
		{
			if (!string.IsNullOrEmpty(Description.Description))
				text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).AppendLine();
			text.Append("# Setting type: ").Append(SettingType.Name).AppendLine();
			text.Append("# Default value: ").Append(ConfigFile.Write(DefaultValue)).AppendLine();
			if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).AppendLine();
		}
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		T value;

		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
			: base(file, section, key, typeof(T), defaultValue, description)
		{
			value = (T)Clamp(defaultValue);
		}

		public event EventHandler SettingChanged;

		public T Value
		{
			get => value;
			set
			{
				value = (T)Clamp(value);
				if (Equals(this.value, value)) return;
				this.value = value;
				SettingChanged?.Invoke(this, EventArgs.Empty);
				File.OnSettingChanged();
			}
		}

		internal override object BoxedValue { get => Value; set => Value = (T)value; }
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description ?? "";
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		internal abstract object Clamp(object value);
		internal abstract string ToDescriptionString();
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue)
		{
			if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue has to be lower than maxValue");
			MinValue = minValue; MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		internal override object Clamp(object value)
		{
			var v = (T)value;
			return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
		}

		internal override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
	}
}
