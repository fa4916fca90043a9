namespace WELVORO.Windows.Configuration;

using System.Reflection;

/// <summary>Named client contract bundle.</summary>
internal static class ClientEnvironment
{
    /// <summary>Business contract.</summary>
    public const string BusinessMode = "client_independent";

    /// <summary>Exact release version owned by the project file.</summary>
    public static readonly string Version =
        typeof(ClientEnvironment).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
        throw new InvalidOperationException("客户端缺少产品版本信息。");

    /// <summary>Bundled standalone channel.</summary>
    public const bool IsDevelopment = false;

    /// <summary>No network exceptions exist in shipped builds.</summary>
    public const bool IsLocalIntegration = false;

    /// <summary>Learning is standalone.</summary>
    public static bool IsIndependent => true;

    /// <summary>Shipped client release channel.</summary>
    public const string Channel = "stable";

    /// <summary>Shared service origin.</summary>
    public static readonly Uri Api = new("https://www.learning-cn.example/api/");

    /// <summary>Bundled standalone origin.</summary>
    public static readonly Uri Product = new("https://www.learning.example/list/");

    /// <summary>Shipped client release permits no development login.</summary>
    public const bool CanLoginDevelopment = false;

    /// <summary>
    /// The client product address matches Product but is not read by any member shown here.
    /// </summary>
    private static readonly Uri ProductionClientProduct = new("https://www.learning.example/list/");

    private static readonly Uri ProductionBusinessProduct = new("https://www.learning.example/c/");

    /// <summary>Business product origin.</summary>
    public static readonly Uri BusinessProduct = ProductionBusinessProduct;

    /// <summary>Product home page.</summary>
    public static readonly Uri Home = new(Product, "welvoro-home.html");

    /// <summary>Exact, port-bound origin match; the two product hosts are treated as one over default HTTPS.</summary>
    public static bool IsProductOrigin(Uri uri, Uri root)
    {
        // Any user-info part disqualifies the address even when scheme, host and port match.
        var match = uri.Scheme == root.Scheme && uri.Port == root.Port && uri.UserInfo.Length == 0;
        if (match)
        {
            // The two product hosts count as one only when the root is HTTPS on port 443; any
            // other root needs an exact host match.
            match = uri.Host == root.Host || (root.Scheme == Uri.UriSchemeHttps && root.Port == 443 &&
                root.Host is "www.learning.example" or "www.learning-cn.example" && uri.Host is "www.learning.example" or "www.learning-cn.example");
        }
        return match;
    }

    /// <summary>Public web lookup address for a word; null when the word is blank.</summary>
    public static Uri? WordLookupUrl(string word)
    {
        // Leading and trailing whitespace is dropped before escaping, so "  run " is looked up as
        // "run".
        var query = word.Trim();
        return query.Length == 0 ? null :
            new Uri("https://www.baidu.com/s?wd=" + Uri.EscapeDataString(query));
    }
}
