using System.Reflection;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using LanteZo.Core.Diagnostics;

namespace LanteZo.App.Controls;

/// <summary>
/// Carries focus, value and live-region changes to the platform's AT-SPI node on Linux. The node
/// shows itself by subscribing to the window peer's focus event; its members are reached by
/// reflection, as Avalonia keeps them internal. An Avalonia without an AT-SPI node never
/// subscribes, so no bridge is made; a node missing one of the members is reported once and
/// left to Avalonia's own behaviour.
/// </summary>
internal sealed class AtSpiBridge
{
    /// <summary>The namespace of Avalonia's AT-SPI server.</summary>
    internal const string NodeNamespace = "Avalonia.FreeDesktop.AtSpi";

    private static bool s_disabled;

    private readonly EventHandler _subscriber;
    private readonly object _node;
    private readonly MethodInfo _focus, _value, _announce;

    private AtSpiBridge(EventHandler subscriber, object node, MethodInfo focus, MethodInfo value, MethodInfo announce)
    {
        _subscriber = subscriber;
        _node = node;
        _focus = focus;
        _value = value;
        _announce = announce;
    }

    /// <summary>A bridge to the AT-SPI node that subscribed this handler; null for any other subscriber.</summary>
    internal static AtSpiBridge? TryCreate(EventHandler? subscriber)
    {
        if (s_disabled || subscriber?.Target is not { } node
            || node.GetType().Namespace?.StartsWith(NodeNamespace, StringComparison.Ordinal) != true)
            return null;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var type = node.GetType();
        var focus = type.GetMethod("EmitFocusChanged", flags, [typeof(AutomationPeer)]);
        var value = type.GetMethod("EmitValueChanged", flags, [typeof(AutomationPeer), typeof(double)]);
        var announce = type.GetMethod("EmitAnnouncement", flags, [typeof(string), typeof(AutomationLiveSetting)]);
        if (focus is null || value is null || announce is null)
        {
            Disable("the AT-SPI node of " + type.FullName + " lacks the focus, value or announcement signal");
            return null;
        }
        return new AtSpiBridge(subscriber, node, focus, value, announce);
    }

    internal bool IsFor(EventHandler? subscriber) => subscriber is not null && subscriber == _subscriber;

    /// <summary>Tells the node which peer has the focus now (the window itself when none does).</summary>
    internal void Attach(AutomationPeer root, AutomationPeer? focus) => Invoke(_focus, focus ?? root);

    internal void ValueChanged(AutomationPeer peer, double value) => Invoke(_value, peer, value);

    /// <summary>Speaks a live-region text; an Off region says nothing.</summary>
    internal void Announce(string text, AutomationLiveSetting setting)
    {
        if (setting != AutomationLiveSetting.Off) Invoke(_announce, text, setting);
    }

    private void Invoke(MethodInfo method, params object?[] arguments)
    {
        if (s_disabled) return;
        try { method.Invoke(_node, arguments); }
        catch (TargetInvocationException error) { Disable(error.InnerException?.Message ?? error.Message); }
    }

    private static void Disable(string reason)
    {
        if (s_disabled) return;
        s_disabled = true;
        AppLog.Warn("Accessibility events on Linux fall back to Avalonia's default behavior: " + reason);
    }
}
