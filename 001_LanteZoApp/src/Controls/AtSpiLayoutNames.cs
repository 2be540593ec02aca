/*
 * On Linux only, adds one application-wide style per selector that sets the automation class-name
 * override to an empty string on panels, decorators, content presenters, items presenters and
 * viewboxes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Styling;

namespace LanteZo.App.Controls;

internal static class AtSpiLayoutNames
{
    internal static void Install(Application application)
    {
        if (!OperatingSystem.IsLinux()) return;
        // Is<T> also matches derived types, while OfType<T> matches the exact type only, so
        // subclasses of ItemsPresenter and Viewbox are not restyled.
        Func<Selector?, Selector>[] selectors = [
            s => s.Is<Panel>(), s => s.Is<Decorator>(), s => s.Is<ContentPresenter>(),
            s => s.OfType<ItemsPresenter>(), s => s.OfType<Viewbox>()];
        foreach (Func<Selector?, Selector> selector in selectors)
            application.Styles.Add(new Style(selector) { Setters = { new Setter(AutomationProperties.ClassNameOverrideProperty, string.Empty) } });
    }
}
