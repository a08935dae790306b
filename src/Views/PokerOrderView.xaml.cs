/*
 * Lets the user reorder a row of cards by dragging or with the keyboard. A mouse press records the
 * card, the pointer position and the grip point, then starts the hold timer; the drag begins when
 * the timer fires or when the pointer moves past the system drag distance. During the blocking
 * drag loop, drag-over hit-tests the buttons to pick a target, highlights it and shows the preview
 * line. Drop passes the two card indices to the view model's Move. The fields dragSource,
 * dropTarget, dragPreview and dragging are shared by all handlers, and EndInteraction resets them
 * after every press, drop, cancel or hide.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using DorreRio.App.Controls;
using DorreRio.App.Infrastructure;
using DorreRio.App.ViewModels;

namespace DorreRio.App.Views;

public partial class PokerOrderView : UserControl
{
    // Press and hold the mouse button for 250 ms on a card to begin
    // reordering.
    private Point origin;
    /// <summary>
    /// The pointer position inside the pressed card, handed to the preview so it keeps the same
    /// grip point under the cursor.
    /// </summary>
    private Point grabOffset;
    private Button? dragSource;
    private Button? dropTarget;
    private CardDragAdorner? dragPreview;
    /// <summary>
    /// True only while DoDragDrop is running. It blocks a second start and makes mouse-up and
    /// lost-capture ignore the events that the drag itself causes.
    /// </summary>
    private bool dragging;
    private readonly DispatcherTimer holdTimer = new(DispatcherPriority.Input)
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };

    public PokerOrderView()
    {
        InitializeComponent();
        holdTimer.Tick += (_, _) => BeginDrag();
        // Unloading or hiding the view stops a pending hold and removes the preview, so no drag
        // can start on a card that is not shown.
        Unloaded += (_, _) => EndInteraction();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                EndInteraction();
            }
        };
    }

    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (dragging || sender is not Button source)
        {
            return;
        }

        origin = e.GetPosition(this);
        grabOffset = e.GetPosition(source);
        dragSource = source;
        holdTimer.Start();
    }

    private void Card_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing the button before the drag starts cancels the pending hold. During a drag,
        // cleanup is left to BeginDrag's finally block.
        if (!dragging)
        {
            EndInteraction();
        }
    }

    private void Card_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!dragging)
        {
            EndInteraction();
        }
    }

    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        var moved = e.GetPosition(this);
        var farEnough = Math.Abs(moved.X - origin.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(moved.Y - origin.Y) > SystemParameters.MinimumVerticalDragDistance;
        // Only the pressed card, with the left button still down, counts here. Moving past the
        // threshold on either axis alone is enough, even with no movement on the other.
        if (dragging || sender != dragSource ||
            e.LeftButton != MouseButtonState.Pressed ||
            !farEnough ||
            dragSource?.DataContext is not PokerCard)
        {
            return;
        }

        BeginDrag();
    }

    private void BeginDrag()
    {
        holdTimer.Stop();
        // These are checked again because the timer tick can arrive after the button was released
        // or after the card left the visual tree.
        if (dragging || Mouse.LeftButton != MouseButtonState.Pressed ||
            !IsVisible ||
            dragSource is not { IsLoaded: true } ||
            dragSource.DataContext is not PokerCard card)
        {
            return;
        }

        dragging = true;
        // A local copy is kept because EndInteraction in the finally block sets dragSource to
        // null.
        var source = dragSource;
        try
        {
            // The dragging flag is already true, so the LostMouseCapture raised here does not end
            // the interaction.
            source.ReleaseMouseCapture();
            CardDragAdorner.SetIsDragging(source, true);
            // Without an adorner layer the drag still runs, but there is no preview and
            // MovePreview does nothing.
            if (AdornerLayer.GetAdornerLayer(this) is { } layer)
            {
                dragPreview = new CardDragAdorner(this, source, card.Label, grabOffset, layer);
                MovePreview();
            }
            DragHint.Text = "拖到蓝线处，松开完成";
            // This call blocks until drop or cancel. DragOver, Drop, GiveFeedback and
            // QueryContinueDrag all run inside it.
            DragDrop.DoDragDrop(source, new DataObject(typeof(PokerCard), card), DragDropEffects.Move);
        }
        finally
        {
            // This runs on drop, cancel or exception. The flag is cleared first so EndInteraction
            // may release any leftover capture.
            CardDragAdorner.SetIsDragging(source, false);
            dragging = false;
            EndInteraction();
            FocusCard(card);
        }
    }

    private void CardList_DragOver(object sender, DragEventArgs e)
    {
        var target = FindTarget(e.GetPosition(CardList));
        // Hovering the source card still allows Move but gets no highlight or drop line.
        var accepted = IsOwnCard(e) && target is not null;
        e.Effects = accepted ? DragDropEffects.Move : DragDropEffects.None;
        SetTarget(accepted && target != dragSource ? target : null);
        MovePreview();
        e.Handled = true;
    }

    private void CardList_DragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer crosses child elements, so targets are cleared
        // only when the point is outside the list bounds.
        if (!new Rect(CardList.RenderSize).Contains(e.GetPosition(CardList)))
        {
            ClearTargets();
        }
        MovePreview();
    }

    private void CardList_Drop(object sender, DragEventArgs e)
    {
        if (IsOwnCard(e) && DataContext is PokerOrderViewModel vm &&
            dragSource?.DataContext is PokerCard card &&
            FindTarget(e.GetPosition(CardList))?.DataContext is PokerCard target)
        {
            // For example, dropping the card at index 1 on the card at index 4 calls Move(1, 4).
            // Dropping a card on itself passes the same index twice.
            vm.Move(vm.Cards.IndexOf(card), vm.Cards.IndexOf(target));
            e.Effects = DragDropEffects.Move;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
        ClearTargets();
    }

    /// <summary>
    /// Reference identity with the dragged card rejects data from any other drag, even if it
    /// carries a PokerCard.
    /// </summary>
    private bool IsOwnCard(DragEventArgs e) =>
        dragging && dragSource?.DataContext is PokerCard source &&
        e.Data.GetDataPresent(typeof(PokerCard)) &&
        ReferenceEquals(e.Data.GetData(typeof(PokerCard)), source) &&
        (e.AllowedEffects & DragDropEffects.Move) != 0;

    /// <summary>
    /// Returns the first button whose bounds, mapped into list coordinates, contain the point. Gaps
    /// between cards give null.
    /// </summary>
    private Button? FindTarget(Point point) =>
        DesktopTree.Descendants<Button>(CardList).FirstOrDefault(button =>
            new Rect(button.TranslatePoint(default, CardList), button.RenderSize).Contains(point));

    private void SetTarget(Button? button)
    {
        if (!ReferenceEquals(dropTarget, button))
        {
            if (dropTarget is not null)
            {
                DesktopFeedback.SetDropTarget(dropTarget, false);
            }
            dropTarget = button;
            if (button is not null)
            {
                DesktopFeedback.SetDropTarget(button, true);
            }
        }

        // The line goes after the target when the target sits later than the source. For example,
        // source 2 and target 5 puts it after; target 0 puts it before.
        var insertAfter = DataContext is PokerOrderViewModel vm &&
            button?.DataContext is PokerCard target &&
            dragSource?.DataContext is PokerCard source &&
            vm.Cards.IndexOf(target) > vm.Cards.IndexOf(source);
        dragPreview?.ShowTarget(button is not null
            ? new Rect(button.TranslatePoint(default, this), button.RenderSize)
            : null, insertAfter);
    }

    private void Card_GiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
        MovePreview();
        // Keep normal WPF move cursors.
        e.UseDefaultCursors = true;
        e.Handled = true;
    }

    private void MovePreview()
    {
        // GiveFeedback carries no pointer position, so the screen cursor is read through Win32 and
        // converted to view coordinates.
        if (dragPreview is not null && Native.GetCursorPos(out var point))
        {
            dragPreview.Move(PointFromScreen(
                new Point(point.X, point.Y)));
        }
    }

    private void Card_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
    {
        // Escape, unloading or hiding cancels the drag. Otherwise the default decision stands.
        if (e.EscapePressed || !IsLoaded || !IsVisible)
        {
            e.Action = DragAction.Cancel;
            e.Handled = true;
        }
    }

    private void Card_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Button { DataContext: PokerCard card } ||
            DataContext is not PokerOrderViewModel vm)
        {
            return;
        }

        var current = vm.Cards.IndexOf(card);
        var step = e.Key switch
        {
            Key.Left => -1,
            Key.Right => 1,
            Key.Up => -7,
            Key.Down => 7,
            _ => 0
        };

        // Ctrl+Left or Ctrl+Right moves the card one place, clamped to the ends. Ctrl with Up or
        // Down does nothing, because the next branch needs no modifiers.
        if (Keyboard.Modifiers == ModifierKeys.Control &&
            e.Key is Key.Left or Key.Right)
        {
            vm.Move(current, Math.Clamp(current + step, 0, vm.Cards.Count - 1));
            FocusCard(card);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.None &&
                 (step != 0 || e.Key is Key.Home or Key.End))
        {
            // With 10 cards and focus at 3, Down gives 10, which is clamped to 9. Up gives -4,
            // which is clamped to 0.
            var target = e.Key == Key.Home ? 0 :
                e.Key == Key.End ? vm.Cards.Count - 1 :
                Math.Clamp(current + step, 0, vm.Cards.Count - 1);
            FocusCard(vm.Cards[target]);
            e.Handled = true;
        }
    }

    private void FocusCard(PokerCard card)
    {
        // Focus is deferred and looked up by card reference, so it lands on the button rebuilt
        // after Move. UpdateLayout makes sure that button exists first.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!IsLoaded) return;
            CardList.UpdateLayout();
            DesktopTree.Descendants<Button>(CardList)
                .FirstOrDefault(b => ReferenceEquals(b.DataContext, card))?
                .Focus();
        });
    }

    private void ClearTargets() => SetTarget(null);

    /// <summary>
    /// Can run several times in a row; every step checks for or clears state that is already empty.
    /// </summary>
    private void EndInteraction()
    {
        holdTimer.Stop();
        ClearTargets();
        dragPreview?.Dispose();
        dragPreview = null;
        var source = dragSource;
        dragSource = null;
        if (source is not null)
        {
            CardDragAdorner.SetIsDragging(source, false);
            if (source.IsMouseCaptured && !dragging)
            {
                source.ReleaseMouseCapture();
            }
        }
        DragHint.Text = "按住拖动，松开完成";
    }

    /// <summary>
    /// GetCursorPos fills a sequential pair of ints with the cursor position in screen coordinates.
    /// </summary>
    private static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct PointInt { public int X; public int Y; }

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out PointInt point);
    }
}
