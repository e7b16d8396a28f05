/*
 * A dialog window that shows a given text message and closes itself when its button handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Pridedor.Views
{
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the controls exist before the message is
        /// assigned.
        /// </summary>
        public InfoWindow(string message) : this()
        {
            if (MessageTextBlock is not null)
            {
                MessageTextBlock.Text = message;
            }
        }

        private void Button_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
