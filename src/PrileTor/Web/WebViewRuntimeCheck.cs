/*
 * Reports whether the WebView2 runtime can be used by reading the available browser version. A
 * non-blank version gives Available, and a blank one or an exception accepted by IsExpectedFailure
 * gives DetectionFailed. WebView2RuntimeNotFoundException gives Missing, and getVersion can
 * replace the WebView2 call.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace WELVORO.Windows.Web;

internal sealed record WebViewRuntimeCheckResult(WebViewRuntimeStatus Status);

internal static class WebViewRuntimeCheck
{
    public static WebViewRuntimeCheckResult Check(Func<string>? getVersion = null)
    {
        try
        {
            Func<string> read = getVersion ?? (() => CoreWebView2Environment.GetAvailableBrowserVersionString());
            return new(string.IsNullOrWhiteSpace(read()) ? WebViewRuntimeStatus.DetectionFailed : WebViewRuntimeStatus.Available);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return new(WebViewRuntimeStatus.Missing);
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            return new(WebViewRuntimeStatus.DetectionFailed);
        }
    }

    /// <summary>
    /// Exception types outside this list are not caught, so they propagate from Check to its
    /// caller.
    /// </summary>
    internal static bool IsExpectedFailure(Exception ex) =>
        ex is System.Runtime.InteropServices.COMException
            or System.ComponentModel.Win32Exception
            or InvalidOperationException
            or System.IO.IOException
            or UnauthorizedAccessException
            or ArgumentException
            or DllNotFoundException
            or BadImageFormatException
            or EntryPointNotFoundException
            or TypeInitializationException
            or TypeLoadException
            or System.Security.SecurityException
            or NotSupportedException;
}
