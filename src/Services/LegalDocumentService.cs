using System.IO;

namespace GalnoRo.Launcher.Services;

/// <summary>
/// Reads the launcher-side legal text documents (imprint, privacy notice, terms) that ship next to the
/// launcher under <c>Legal\</c>.
/// </summary>
public sealed class LegalDocumentService
{
    /// <summary>
    /// The path is resolved from the launcher's base directory, not the current directory, so it
    /// works however the launcher was started.
    /// </summary>
    private static string LegalDirectory => Path.Combine(AppContext.BaseDirectory, "Legal");

    public string LoadImprint() => Load("IMPRESSUM_ENTWURF.txt");
    public string LoadPrivacy() => Load("DATENSCHUTZ_OFFLINE_ENTWURF.txt");
    public string LoadTerms() => Load("NUTZUNGSBEDINGUNGEN_OFFLINE_ENTWURF.txt");

    private static string Load(string fileName)
    {
        var path = Path.Combine(LegalDirectory, fileName);
        // A missing file yields a message instead of throwing, so the UI always has text to show.
        return File.Exists(path)
            ? File.ReadAllText(path)
            : "Das Dokument wurde nicht gefunden. Bitte den Launcher neu installieren.";
    }
}
