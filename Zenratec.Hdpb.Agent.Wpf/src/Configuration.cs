/*
 * Reads and writes the agent's string settings under a per-user registry key. The key is created
 * if it is missing.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Zenratec.Hdpb.Agent.Wpf
{
	public class Configuration
	{
		private RegistryKey key;

		public Configuration()
		{
			key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENRATEC\HDP for Business Agent");
		}

		public string? Locale
		{
			get => GetValue(nameof(Locale));
			set => SetValue(nameof(Locale), value);
		}

		public string? ServerUrl
		{
			get => GetValue(nameof(ServerUrl));
			set => SetValue(nameof(ServerUrl), value);
		}

		public string? WorkloadId
		{
			get => GetValue(nameof(WorkloadId));
			set => SetValue(nameof(WorkloadId), value);
		}

		/// <summary>
		/// A missing or non-integer LogLevel counts as 0, so debug needs a stored integer of 4 or
		/// more.
		/// </summary>
		public bool IsDebug => (key.GetValue("LogLevel", 0) as int? ?? 0) >= 4;

		private string? GetValue(string name)
		{
			// Returns null when the value is missing or is not a string.
			return key.GetValue(name) as string;
		}

		private void SetValue(string name, string? value)
		{
			// Assigning null leaves any stored value unchanged, so a setting can't be cleared this
			// way.
			if (value != null)
			{
				key.SetValue(name, value);
			}
		}
	}
}
