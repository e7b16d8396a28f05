/*
 * Shows release notes in a window: each note is wrapped in a private view model, the resulting
 * list becomes the DataContext, and the button handler closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Linq;
using Pridedor.Models;

namespace Pridedor.Views;

public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow()
    {
        InitializeComponent();
    }

    public WhatsNewWindow(List<ReleaseNote> releaseNotes) : this()
    {
        // The this() call runs InitializeComponent before the DataContext is set.
        DataContext = releaseNotes.Select(note => new ReleaseNoteViewModel(note)).ToList();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private sealed class ReleaseNoteViewModel
    {
        public ReleaseNoteViewModel(ReleaseNote releaseNote)
        {
            Title = releaseNote.Title;
            Version = releaseNote.Version;
            // A null Tags becomes an empty list, so HasTags reads false rather than throwing.
            Tags = releaseNote.Tags?.ToList() ?? new List<string>();
        }

        public string Title { get; }
        public string Version { get; }
        public IReadOnlyList<string> Tags { get; }
        public bool HasTags => Tags.Count > 0;
    }
}
