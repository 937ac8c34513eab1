/*
 * Chooses Polish or English text for the desktop, deciding once from the UI culture captured at
 * start-up. Initialize gives WPF elements that culture, so bound numbers and dates are formatted
 * in it. Apply walks a finished window and swaps each fixed Polish string for its English entry. T
 * serves texts built in code, where both languages sit side by side, and Translate serves texts
 * that arrive as one whole string. Initialize overrides metadata on FrameworkElement itself, and
 * WPF throws on a second override for the same type, so it is meant to run once.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using BelviFen.Management;

namespace BelviFen.Desktop;

/// <summary>
/// The desktop is written in Polish; a user whose Windows language is not Polish gets English.
/// T picks one text of a pair written side by side in the code. Translate looks a whole Polish
/// text up in the table below (window texts, the desktop's own status lines and messages); any
/// other text, such as a message from the service, is shown as it came.
/// </summary>
internal static class Localization
{
    /// <summary>
    /// Read once, when the type is first used, so a later change to CurrentUICulture has no effect
    /// on any text choice.
    /// </summary>
    public static CultureInfo Culture { get; } = CultureInfo.CurrentUICulture;
    /// <summary>
    /// Any Polish culture counts, such as pl-PL. Every other culture, the invariant one included,
    /// gets English.
    /// </summary>
    private static bool Polish => Culture.TwoLetterISOLanguageName == "pl";

    /// <summary>
    /// Bindings that set no ConverterCulture pick up this default Language, so on pl-PL a bound
    /// 1234.5 shows as "1 234,5".
    /// </summary>
    public static void Initialize()
    {
        // WPF formats bound values in en-US unless told otherwise.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(Culture.IetfLanguageTag)));
    }

    /// <summary>
    /// Example: T("Zapisz", "Save") returns "Zapisz" on pl-PL and "Save" on en-US.
    /// </summary>
    public static string T(string polish, string english) => Polish ? polish : english;

    /// <summary>
    /// Null becomes an empty string. On a Polish culture the input is returned unchanged. Otherwise
    /// only an exact, case-sensitive match of the whole text is replaced, so "Zapisz " with a
    /// trailing space stays Polish.
    /// </summary>
    public static string Translate(string? text)
        => text is null ? string.Empty : !Polish && English.TryGetValue(text, out var english) ? english : text;

    /// <summary>
    /// Walks the window's logical tree and translates its fixed texts. Text that is bound, or that
    /// the user typed, is left alone; running it again over translated texts changes nothing.
    /// </summary>
    public static void Apply(Window window)
    {
        // Polish windows already carry their final texts, so the tree walk is skipped entirely.
        if (Polish) return;
        // The title is a plain window property, and none of the cases in ApplyTo reach it.
        window.Title = Translate(window.Title);
        ApplyTo(window);
    }

    /// <summary>
    /// Each element is handled by at most the first case it matches, in switch order, and its
    /// logical children are walked afterwards whether or not anything matched.
    /// </summary>
    private static void ApplyTo(DependencyObject element)
    {
        switch (element)
        {
            // A bound TextBlock is skipped because assigning Text would put a local value in place
            // of the binding.
            case TextBlock text when !BindingOperations.IsDataBound(text, TextBlock.TextProperty):
                text.Text = Translate(text.Text);
                break;
            // This case must come before ContentControl, because a HeaderedContentControl is also
            // a ContentControl. When the header is a string, only the header is translated here; a
            // string Content on the same control is left as it is.
            case HeaderedContentControl { Header: string header } headered:
                headered.Header = Translate(header);
                break;
            // Content that is an element rather than a string fails this pattern and is reached
            // through the child walk below.
            case ContentControl { Content: string content } control:
                control.Content = Translate(content);
                break;
            // Covers the DevExpress check editor, whose label is set through Content.
            case CheckEdit { Content: string content } check:
                check.Content = Translate(content);
                break;
            // NullText is the hint shown while the editor is empty; the value the user typed is
            // held elsewhere and is left alone.
            case TextEdit { NullText: string hint } edit:
                edit.NullText = Translate(hint);
                break;
            // Grid column headers do not appear as logical children, so they are translated here.
            // A header that is not a string is left unchanged.
            case GridControl grid:
                foreach (var column in grid.Columns)
                    if (column.Header is string header) column.Header = Translate(header);
                break;
        }
        // LogicalTreeHelper can also return plain strings as children; OfType drops them, and only
        // DependencyObjects are visited. Template-generated parts sit only in the visual tree and
        // are not reached.
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            ApplyTo(child);
    }

    /// <summary>The provider's texts from the product catalog.</summary>
    public static (string Advantages, string Limitations, string Recovery) ProviderPolicy(StorageProvider provider)
    {
        // The catalog texts are returned exactly as stored and do not pass through Translate.
        var product = ProviderProductCatalog.Get(provider);
        return (product.Advantages, product.Limitations, product.RecoveryPolicy);
    }

    /// <summary>
    /// Keys are compared ordinally, so case and spacing must match the XAML exactly. An indexer
    /// entry repeated in an initializer overwrites the earlier one instead of throwing. Different
    /// Polish keys may share one English value: "Odłącz" and "Rozłącz" both become "Disconnect".
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        // Navigation and pages of the main window.
        ["Dyski"] = "Disks", ["Dostawcy chmury"] = "Cloud providers", ["Licencja"] = "License",
        ["Ustawienia"] = "Settings", ["Diagnostyka"] = "Diagnostics",
        ["Dodaj dysk"] = "Add disk", ["Podłącz"] = "Connect", ["Odłącz"] = "Disconnect", ["Szczegóły"] = "Details",
        ["Sprawdź integralność"] = "Check integrity", ["Edytuj"] = "Edit", ["Usuń konfigurację"] = "Delete configuration",
        ["Odśwież"] = "Refresh", ["Nazwa"] = "Name", ["Litera"] = "Drive", ["Dostawca"] = "Provider",
        ["Folder zdalny"] = "Remote folder", ["Rozmiar"] = "Size", ["Stan"] = "State", ["Chmura"] = "Cloud",
        ["Synchronizacja"] = "Synchronization", ["Stan zdrowia"] = "Health", ["Integralność"] = "Integrity",
        ["Ostatnia weryfikacja"] = "Last verification", ["Testuj połączenie"] = "Test connection", ["Rozłącz"] = "Disconnect",
        ["Połącz z Dropbox"] = "Connect to Dropbox", ["Połącz z OneDrive"] = "Connect to OneDrive",
        ["Połącz z Google Drive"] = "Connect to Google Drive",
        ["Dysk"] = "Disk", ["Szybka kontrola"] = "Quick check", ["Pełna kontrola"] = "Full check",
        ["Plan naprawy"] = "Repair plan", ["Eksport do VHDX"] = "Export to VHDX",
        ["Rodzaj"] = "Type", ["Stanowiska"] = "Seats", ["Aktywacja"] = "Activation", ["Ważna do"] = "Valid until",
        ["Odświeżenie po"] = "Refresh after", ["Tryb offline do"] = "Offline until", ["Ostatni kontakt"] = "Last contact",
        ["Klucz licencyjny"] = "License key", ["Aktywuj kluczem"] = "Activate with key",
        ["Aktywuj przez konto"] = "Activate with account", ["Odśwież licencję"] = "Refresh license", ["Dezaktywuj"] = "Deactivate",
        ["Uruchamiaj razem z Windows"] = "Start with Windows", ["Domyślna litera dysku"] = "Default drive letter",
        ["Folder cache"] = "Cache folder", ["Limit cache (GB)"] = "Cache limit (GB)", ["Poziom logowania"] = "Log level",
        ["Zamknięcie okna"] = "Closing the window", ["Zapisz"] = "Save",
        ["Usługa BelviFen"] = "BelviFen Service", ["Usługa Microsoft iSCSI"] = "Microsoft iSCSI Service",
        ["Użycie cache"] = "Cache usage", ["Dirty chunks / dane"] = "Dirty chunks / data",
        ["Ostatnia synchronizacja"] = "Last synchronization", ["Ostatnie odnowienie lease"] = "Last lease renewal",
        ["Lease wygasa"] = "Lease expires", ["Chunks zaalokowane / zweryfikowane"] = "Chunks allocated / verified",
        ["Uszkodzone / brakujące"] = "Corrupted / missing", ["Ostatni szybki test"] = "Last quick check",
        ["Ostatni pełny test"] = "Last full check", ["Ostatni błąd integralności"] = "Last integrity error",
        ["Otwórz logi"] = "Open logs", ["Kopiuj diagnostykę"] = "Copy diagnostics",
        // The other windows.
        ["Dostawca storage"] = "Storage provider", ["Przeglądaj..."] = "Browse...",
        ["W górę"] = "Up", ["Utwórz folder"] = "Create folder", ["Nazwa nowego folderu"] = "New folder name",
        ["Sprawdź folder"] = "Check folder", ["Nazwa dysku"] = "Disk name", ["Rozmiar (GB)"] = "Size (GB)",
        ["Litera dysku"] = "Drive letter", ["Montuj automatycznie"] = "Mount automatically", ["Utwórz dysk"] = "Create disk",
        ["Edytuj dysk"] = "Edit disk", ["Rozmiar pamięci podręcznej (GB)"] = "Cache size (GB)",
        ["Zaawansowane"] = "Advanced", ["Użyj własnej aplikacji Dropbox"] = "Use your own Dropbox app",
        ["Jak utworzyć aplikację?"] = "How to create an app?", ["Tryb developerski"] = "Developer mode",
        ["Zapisz token"] = "Save token", ["Operacja"] = "Operation", ["Anuluj"] = "Cancel", ["Zamknij"] = "Close",
        ["Konflikt odzyskiwania"] = "Recovery conflict",
        ["Rozumiem, że lokalne dane zostaną zastąpione kopią zdalną."] = "I understand that the local data will be replaced by the remote copy.",
        ["Użyj kopii zdalnej"] = "Use the remote copy",
        ["Nie udało się połączyć z usługą BelviFen."] = "Could not connect to BelviFen Service.",
        ["Sprawdź, czy usługa jest zainstalowana, i spróbuj ponownie."] = "Check that the service is installed and try again.",
        ["Spróbuj ponownie"] = "Try again",
        // Status lines and messages of the desktop itself.
        ["Sprawdzanie usługi BelviFen..."] = "Checking BelviFen Service...",
        ["Uruchamianie usługi BelviFen..."] = "Starting BelviFen Service...",
        ["Oczekiwanie na zgodę administratora (UAC)..."] = "Waiting for administrator approval (UAC)...",
        ["Ładowanie konfiguracji..."] = "Loading configuration...", ["Sprawdzanie dysków..."] = "Checking disks...",
        ["Zainstalowana usługa BelviFen jest starsza niż aplikacja Desktop. Zaktualizuj i uruchom ponownie usługę."] =
            "The installed BelviFen Service is older than the Desktop app. Update and restart the service.",
        ["Wybierz dysk w Recovery Center."] = "Select a disk in the Recovery Center.",
        ["Przygotowywanie bezpiecznego logowania..."] = "Preparing secure sign-in...",
        ["Oczekiwanie na logowanie w przeglądarce..."] = "Waiting for sign-in in the browser...",
        ["Kończenie autoryzacji i bezpieczne zapisywanie poświadczenia..."] = "Finishing authorization and saving the credential securely...",
        ["Zapisywanie zaszyfrowanego poświadczenia..."] = "Saving the encrypted credential...",
        ["Logowanie anulowano lub upłynął czas oczekiwania."] = "Sign-in was cancelled or timed out.",
        ["Nie udało się połączyć z Dropbox."] = "Could not connect to Dropbox.",
        ["Nie udało się połączyć z OneDrive."] = "Could not connect to OneDrive.",
        ["Nie udało się połączyć z Google Drive."] = "Could not connect to Google Drive.",
    };
}
