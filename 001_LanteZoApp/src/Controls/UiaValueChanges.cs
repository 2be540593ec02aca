using System;
using System.Linq;
using System.Reflection;
using Avalonia.Automation.Peers;
using LanteZo.Core.Diagnostics;

namespace LanteZo.App.Controls;

/// <summary>
/// Raises UI Automation value-changed events straight through Avalonia's provider API,
/// reached by reflection, for the provider node of a peer.
/// </summary>
static class UiaValueChanges
{
    /// <summary>
    /// Null from Type.GetType, where the assembly or type is missing, disables this path on the
    /// first Raise.
    /// </summary>
    internal const string ApiType = "Avalonia.Win32.Automation.Interop.UiaCoreProviderApi, Avalonia.Win32.Automation";
    internal const string RaiseMethod = "UiaRaiseAutomationPropertyChangedEvent";
    internal const int ValuePropertyId = 30045;  // UIA_ValueValuePropertyId

    /// <summary>
    /// Once set, Raise returns at once, so the failure warning is written only once.
    /// </summary>
    static bool s_disabled;

    /// <summary>Receives every raised change together with the provider's result.</summary>
    internal static Action<object, string?, string?, int>? Raised { get; set; }

    static readonly Lazy<MethodInfo?> s_raise = new(static () =>
        RaiseMember(Type.GetType(ApiType)));

    /// <summary>The provider API's raise method, or null where it has another shape.</summary>
    internal static MethodInfo? RaiseMember(Type? api)
        => api?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .FirstOrDefault(static method => method.Name == RaiseMethod
                && method.ReturnType == typeof(int)
                && method.GetParameters() is [{ ParameterType.IsInterface: true }, _, _, _] parameters
                && parameters[1].ParameterType == typeof(int)
                && parameters[2].ParameterType == typeof(object)
                && parameters[3].ParameterType == typeof(object));

    /// <summary>
    /// Raises a value change on the peer's provider node; disabled for good after the
    /// first failure.
    /// </summary>
    internal static void Raise(AutomationPeer peer, string? previous, string? value)
    {
        if (s_disabled)
            return;

        try
        {
            var raise = s_raise.Value ?? throw new MissingMethodException(
                ApiType, RaiseMethod);
            // With no node, nothing is raised, and this path stays enabled.
            if (NativeLiveRegionBridges.TrackOnWindows(peer) is not { } node)
                return;

            // A negative result is a failure under the HRESULT convention. It is logged but does
            // not disable the path.
            var hr = (int)raise.Invoke(null, [node, ValuePropertyId, previous, value])!;
            // The observer sees every result, failures included.
            Raised?.Invoke(node, previous, value, hr);
            if (hr < 0)
                AppLog.Warn($"UI Automation did not take a value change (0x{hr:X8}).");
        }
        catch (Exception ex)
        {
            s_disabled = true;
            AppLog.Warn("Value changes on Windows fall back to Avalonia's default behavior: "
                + (ex.InnerException ?? ex).Message);
        }
    }
}
