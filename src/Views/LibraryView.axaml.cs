/*
 * Code-behind for the library view: a tunnelling wheel handler turns Ctrl+wheel into one-step
 * card-scale changes on the main window view model's library, and a card border's press handler
 * runs that card's open command.
 */
#nullable enable
using System;
using Avalonia.Controls;

namespace SolnoLix.Views {
    
    public partial class LibraryView : UserControl {
        
        public LibraryView() {
            this.InitializeComponent();
            // Tunnel so Ctrl+wheel is seen before the ScrollViewer scrolls;
            // the plain wheel still scrolls the library.
            this.AddHandler(
                Avalonia.Input.InputElement.PointerWheelChangedEvent,
                this.OnLibraryPointerWheelChanged,
                Avalonia.Interactivity.RoutingStrategies.Tunnel
            );
        }
        
        void OnLibraryPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e) {
            if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)) {
                var vm = this.DataContext as ViewModels.MainWindowViewModel;
                if (vm is null || vm.Library.IsEmpty) return;
                // A zero vertical delta, such as a purely horizontal scroll, changes nothing and
                // returns before Handled is set, so the event keeps routing.
                if (Math.Abs(e.Delta.Y) < double.Epsilon) return;
                vm.Library.StepCardScale(e.Delta.Y > 0 ? +1 : -1);
                e.Handled = true;
            }
        }
        
        void Card_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) {
            if (sender is not Avalonia.Controls.Border b) return;
            if (b.DataContext is not ViewModels.LibraryCardViewModel c) return;
            // Only a left press opens the card; other buttons fall through untouched.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            c.OpenCommand.Execute(null);
        }
    }
}
