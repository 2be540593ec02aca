using System.Collections;

namespace LanteZo.App.ViewModels;

/// <summary>
/// The buttons of one dialog. Callers pass an array, a list, a collection expression or a single
/// button; each converts to this list in the given order.
/// </summary>
public sealed class DialogButtonList : IEnumerable<DialogButton>
{
    private readonly List<DialogButton> _buttons = [];

    public DialogButtonList() { }

    public DialogButtonList(params DialogButton[] buttons) => _buttons.AddRange(buttons);

    public int Count => _buttons.Count;

    public DialogButton this[int index] => _buttons[index];

    public void Add(DialogButton button) => _buttons.Add(button);

    public IEnumerator<DialogButton> GetEnumerator() => _buttons.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static implicit operator DialogButtonList(DialogButton[] buttons) => new(buttons);

    public static implicit operator DialogButtonList(List<DialogButton> buttons) => new(buttons.ToArray());

    public static implicit operator DialogButtonList(DialogButton button) => new(button);
}
