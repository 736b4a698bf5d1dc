/*
 * Sets up Teigha runtime services. Creating SystemServices activates the SDK, and CustomServices
 * extends host file lookup so that plot style tables fall back to a folder named by an environment
 * variable.
 */
using System;
using Teigha.Core;
using Teigha.TD;

namespace ProxyDocManager.Managers
{
    /// <summary>
    /// Сервисы для контроллера комплексной инфраструктуры выполнения.
    /// </summary>
    public class SystemServices : RxSystemServicesImpl
    {
        public SystemServices() : base()
        {
            // Activation runs inside the constructor, so it happens as soon as the services object
            // is created.
            Globals.odActivate(
                "YOUR_ACTIVATION_USER_INFO",
                "YOUR_ACTIVATION_KEY"
            );
        }
    }

    /// <summary>
    /// Расширенный класс с сервисами для системного контроллера.
    /// </summary>
    public class CustomServices : ExHostAppServices
    {
        public override string findFile(string file_name, OdRxObject pDb, OdDbBaseHostAppServices.FindFileHint hint)
        {
            string result = base.findFile(file_name, pDb, hint);

            // A non-blank path from the base lookup always wins; only a failed lookup reaches the
            // fallback.
            if (!string.IsNullOrWhiteSpace(result)) return result;

            string extension = Contracts.IO.Path.GetExtension(file_name);

            // Only .stb and .ctb files, matched ignoring case, get the fallback.
            if (extension.Equals(".stb", StringComparison.CurrentCultureIgnoreCase) ||
                extension.Equals(".ctb", StringComparison.CurrentCultureIgnoreCase))
            {
                string ddplotstylepaths = Environment.GetEnvironmentVariable("DDPLOTSTYLEPATHS");
                // "mono.ctb" becomes that name joined to the DDPLOTSTYLEPATHS value, and the
                // file's existence is not checked.
                return Contracts.IO.Path.Combine(new string[] { ddplotstylepaths, file_name });
            }

            return result;
        }
    }
}
