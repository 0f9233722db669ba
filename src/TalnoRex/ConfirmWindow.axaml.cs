/*
 * Shows a message in a fixed-size dialog and records the Yes or No choice. Each button handler
 * sets DialogResult before closing, so the caller should read it after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Media;

namespace TalnoRex
{
    public partial class ConfirmWindow : Window
    {
            public static readonly StyledProperty<string> MessageProperty =
                AvaloniaProperty.Register<ConfirmWindow, string>(nameof(Message), "");

            public string Message
            {
                get => GetValue(MessageProperty);
                set => SetValue(MessageProperty, value);
            }

            /// <summary>
            /// This stays false if the window closes without either button being pressed, so such a
            /// close reads the same as No.
            /// </summary>
            private bool _dialogResult = false;
            public bool DialogResult
            {
                get => _dialogResult;
                set => _dialogResult = value;
            }
            
            public ConfirmWindow()
            {
                InitializeComponent();
                // The markup's TextBlock binds to Message through this data context.
                DataContext = this;
            }

            void YesButton_Click(object? sender, RoutedEventArgs e)
            {
                DialogResult = true;
                Close();
            }

            void NoButton_Click(object? sender, RoutedEventArgs e)
            {
                DialogResult = false;
                Close();
            }
    }

}
