/*
 * Dialog window that shows a message passed in by the caller; its button click handler closes the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Pridedor;

public partial class DemoInfoWindow : Window
    {
        public DemoInfoWindow()
        {
            InitializeComponent();
        }

        public DemoInfoWindow(string message) : this()
        {
            // The constructor chains to this(), so InitializeComponent has already run before the
            // text is set.
            if (MessageTextBlock != null)
            {
                MessageTextBlock.Text = message;
            }
        }

        private void Button_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
