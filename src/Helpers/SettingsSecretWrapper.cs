using Resto.Front.Api.MineNor.Properties;

namespace Resto.Front.Api.MineNor.Helpers
{
    public static class SettingsSecretWrapper
    {
        /// <summary>
        /// The PIN comes from the setting alone; an empty setting authenticates no one.
        /// </summary>
        public static string Pin => Settings.Default.pin;
    }
}
