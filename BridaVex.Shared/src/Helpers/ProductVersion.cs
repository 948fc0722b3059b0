/*
 * Takes the entry assembly's version, else this library's, else 1.0, and appends it to window
 * titles.
 */
using System.Reflection;

namespace BridaVex.Shared.Helpers;

public static class ProductVersion
{
    public static Version Current => (Assembly.GetEntryAssembly() ?? typeof(ProductVersion).Assembly).GetName().Version ?? new Version(1, 0);

    public static string WindowTitle(string baseTitle) => $"{baseTitle} · v{Current.ToString(3)}";
}
