using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.MineNor.Helpers
{
    /// <summary>
    /// Authentication helper for calls to Operations that require credentials.
    /// </summary>
    internal static class CredentialsHelper
    {
        /// <summary>
        /// Возвращает авторизованные учетные данные пользователя с правами кассира.
        /// При вызове автоматически выполняется аутентификация и сохранение полученных учётных данных.
        /// </summary>
        public static ICredentials GetCredentials()
        {
            // Если Credentils Уже были проаутентифицированы, то этот код не будет вызывать ошибок.
            return PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
        }
    }
}
