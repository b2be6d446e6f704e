using System.Runtime.CompilerServices;
using System.Windows;
using CyraZo.Types;

namespace CyraZo.Extensions
{
    public static class LocaleExtensions
    {
        /// <summary>
        /// The text for the key in the loaded language dictionary, or the key itself when there is
        /// none, including when no WPF application runs.
        /// </summary>
        public static string L(this string key)
        {
            try
            {
                return FindText(key) ?? key;
            }
            catch
            {
                return key;
            }
        }

        /// <summary>
        /// Kept apart so that a runtime without WPF fails in this call, which L catches, and not
        /// when L itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FindText(string key)
        {
            return Application.Current?.TryFindResource(key) as string;
        }

        public static string GetLocale(this ReceiveStatus status)
        {
            return ("MsgReceiveStatus" + status).L();
        }
    }
}
