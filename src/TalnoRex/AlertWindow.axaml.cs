/*
 * Shows a fixed-size message dialog: the Message property feeds the bound text block, and the OK
 * button closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalnoRex
{
    public partial class AlertWindow : Window
    {
        public static readonly StyledProperty<string> MessageProperty =
            AvaloniaProperty.Register<AlertWindow, string>(nameof(Message), "");

        public string Message
        {
            get => GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public AlertWindow()
        {
            InitializeComponent();
            // Setting DataContext to the window itself lets the markup's compiled binding read
            // Message.
            DataContext = this;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
