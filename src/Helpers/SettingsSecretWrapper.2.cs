using Resto.Front.Api.MineNor.Properties;

namespace Resto.Front.Api.MineNor.Helpers;

public static class SettingsSecretWrapper
{
	internal const string DefaultPin = "12344321";

	/// <summary>
	/// A null, empty or whitespace-only setting falls back to the built-in PIN.
	/// </summary>
	public static string Pin => WithDefault(Settings.Default.pin, "12344321");

	private static string WithDefault(string value, string defaultValue)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return defaultValue;
		}
		return value;
	}
}
