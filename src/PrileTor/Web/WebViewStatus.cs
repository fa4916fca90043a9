/*
 * Defines enums for WebView initialization progress and runtime detection outcomes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Threading;

namespace WELVORO.Windows.Web;

/// <summary>
/// NotStarted has value zero, so it is this enum's default value.
/// </summary>
internal enum WebViewInitializationStatus
{
    NotStarted, Ready, RuntimeMissing, Failed
}
internal enum WebViewRuntimeStatus
{
    Available, Missing, DetectionFailed
}
