using Resto.Front.Api.MineNor.Properties;

namespace Resto.Front.Api.MineNor.Helpers
{
    public static class SettingsSecretWrapper
    {
        internal const string DefaultPin = "12344321";

        /// <summary>
        /// An empty or whitespace setting falls back to the built-in default.
        /// </summary>
        public static string Pin => WithDefault(Settings.Default.pin, DefaultPin);

        private static string WithDefault(string value, string defaultValue) =>
            string.IsNullOrWhiteSpace(value) ? defaultValue : value;
    }
}
