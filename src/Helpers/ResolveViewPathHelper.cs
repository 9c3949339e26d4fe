namespace MelveVo.Plugin.Payments.PayPalFastlane.Helpers;

/// <summary>
/// Resolves a view named by its embedded resource name to the path of the plugin's compiled view
/// </summary>
public static class ResolveViewPathHelper
{
    /// <param name="name">E.g. "MelveVo.Plugin.Payments.PayPalFastlane.Views.PaymentInfo"</param>
    /// <returns>E.g. "~/Views/PaymentInfo.cshtml"</returns>
    public static Task<string> GetViewPathAsync(string name)
    {
        var prefix = typeof(ResolveViewPathHelper).Assembly.GetName().Name + ".";
        if (name.StartsWith(prefix, StringComparison.Ordinal))
            name = name[prefix.Length..];

        return Task.FromResult($"~/{name.Replace('.', '/')}.cshtml");
    }
}
