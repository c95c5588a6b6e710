/*
 * Forwards keyboard, focus and load events from the raw-input text box to the HotkeyEditorVM set
 * as DataContext. Each call is skipped when the DataContext is some other type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RawInput.ViewModels;

namespace RawInput.Views
{
    public partial class HotkeyEditorView : UserControl
    {
        public HotkeyEditorView()
        {
            InitializeComponent();
        }

        HotkeyEditorVM viewModel => DataContext as HotkeyEditorVM;

        void keyboard_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled stops it from routing further.
            e.Handled = true;
            var key = e.Key;
            // WPF reports Key.System while Alt is held, so the real key is read from SystemKey.
            if (Key.System == key) key = e.SystemKey;
            viewModel?.keyDown(key);
        }

        void rawInput_focused(object sender, RoutedEventArgs e)
        {
            viewModel?.rawInputFocused();
        }

        void rawInput_unfocused(object sender, RoutedEventArgs e)
        {
            viewModel?.rawInputUnfocused();
        }

        void rawInput_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast assumes this handler is attached only to a TextBox.
            viewModel?.rawInputTextboxLoaded((TextBox)sender);
        }
    }
}
