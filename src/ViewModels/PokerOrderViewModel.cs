/*
 * Edits the rank order of playing cards as an observable list that the view can reorder. Presets
 * rebuild the list from the current values. Confirm writes the order into shared state, and it is
 * kept only if the save succeeds.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DorreRio.App.Infrastructure;
using DorreRio.App.Models;

namespace DorreRio.App.ViewModels;

public sealed record PokerCard(int Value)
{
    public string Label => PokerRules.Display(Value);
    /// <summary>
    /// Value 16 gets a star, and every other value gets a spade.
    /// </summary>
    public string Suit => Value == 16 ? "★" : "♠";
}

public sealed class PokerOrderViewModel : ObservableObject
{
    private readonly ShellViewModel shell;
    public ObservableCollection<PokerCard> Cards { get; } = [];
    public RelayCommand PresetCommand { get; }
    public RelayCommand ConfirmCommand { get; }
    public PokerOrderViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        Reset(shell.State.PokerOrder);
        PresetCommand = new RelayCommand(p =>
        {
            var order = p?.ToString() switch
            {
                "k105" => PokerRules.MoveFirst(Cards.Select(c => c.Value), 13, 10, 5),
                "three" => PokerRules.MoveFirst(Cards.Select(c => c.Value), 3),
                "two" => Cards.Where(c => c.Value != 15).Select(c => c.Value).Append(15).ToList(),
                _ => PokerRules.DefaultOrder
            };
            Reset(order);
        });
        ConfirmCommand = new RelayCommand(_ =>
        {
            var previous = shell.State.PokerOrder;
            shell.State.PokerOrder = Cards.Select(c => c.Value).ToList();
            // If saving fails, the previous order is put back, so state never holds an unsaved
            // order.
            if (shell.Save("扑克牌顺序已保存")) shell.Back();
            else shell.State.PokerOrder = previous;
        });
    }
    private void Reset(System.Collections.Generic.IEnumerable<int> order)
    {
        Cards.Clear();
        foreach (var value in order) Cards.Add(new PokerCard(value));
    }
    public void Move(int from, int to)
    {
        // Indexes outside the list are ignored instead of throwing.
        if (from >= 0 && to >= 0 && from < Cards.Count && to < Cards.Count) Cards.Move(from, to);
    }
}
