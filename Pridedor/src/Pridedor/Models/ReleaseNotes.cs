/*
 * Reads release notes from Resources/releaseNotes.json under the application directory and picks
 * those newer than a previously recorded version, using UpdateService's version comparison.
 */
using Pridedor.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Pridedor.Models;
public record ReleaseNote(string Title, string Version, IEnumerable<string> Tags);

public class ReleaseNotesParser
{
    public static async Task<List<ReleaseNote>> RelevantNotes(string previousVersion)
    {
        // An empty list is returned when there is no previous version or the running version isn't
        // newer, so the file is read only after an upgrade.
        if(previousVersion == null || !UpdateService.IsVersionNewer(previousVersion, ConfigService.APP_VERSION))
        {
            return new List<ReleaseNote>();
        }
        else
        {
            List<ReleaseNote> notes = await LoadNotes();
            List<ReleaseNote> relevantNotes = new();
            foreach (var note in notes)
            {
                // Notes keep file order and are filtered only against previousVersion.
                if (UpdateService.IsVersionNewer(previousVersion, note.Version))
                {
                    relevantNotes.Add(note);
                }
            }
            return relevantNotes;
        }
    }
    
    public static async Task<List<ReleaseNote>> LoadNotes()
    {
        try
        {
            string json = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Resources", "releaseNotes.json"));
            var releaseNotes = JsonSerializer.Deserialize<List<ReleaseNote>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return releaseNotes ?? new List<ReleaseNote>();
        }
        catch (Exception)
        {
            return new List<ReleaseNote>();
        }
    }
}
