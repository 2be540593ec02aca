using Avalonia.Controls;

namespace LanteZo.App.Controls;

internal sealed partial class DialogCard
{
    /// <summary>The button in the card's header that closes it as Escape does.</summary>
    internal Button CloseButton { get; }

    private sealed partial class CardPeer
    {
        public CardPeer(DialogCard card) : base(card) => _card = card;
    }

    private sealed partial class GripPeer
    {
        public GripPeer(ResizeGrip grip) : base(grip) => _grip = grip;
    }
}
