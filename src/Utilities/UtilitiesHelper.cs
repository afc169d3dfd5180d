using System.Globalization;
using System.Threading;

namespace Utilities
{
    public static class UtilitiesHelper
    {
        /// <summary>
        /// Sets the current thread's culture to the application's default culture, where the
        /// application has set one.
        /// </summary>
        public static void SetCurrentCulture()
        {
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            if (culture != null)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture ?? culture;
            }
        }
    }
}
