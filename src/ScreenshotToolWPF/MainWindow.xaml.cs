/*
 * Runs a screenshot tool's main window: a capture hides the app's visible windows, grabs the whole
 * desktop, lets SelectorWindow pick a rectangle unless the full screen is wanted, crops it, and
 * hands the bitmap to AddShotAsync. That method stores a PNG under ImagesDir, optionally saves a
 * copy to the user's folder, inserts it at the top of the persisted history list, and may open one
 * AnnotationWindow per image path. Interface texts come from TR by language index. The global
 * hotkey and tray icon need the window handle, so they are set up in OnSourceInitialized and not
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Evnevia.Shared;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ScreenshotToolWPF;

/// <summary>
/// Hlavné okno — ovládanie, história a nastavenia. Samotný výber oblasti a úprava snímky sú
/// oddelené okná (<see cref="SelectorWindow"/>, <see cref="AnnotationWindow"/>).
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Parsed with Version.TryParse and compared with the remote version in CheckForUpdateAsync. If
    /// it stops parsing as a Version, the update banner never appears.
    /// </summary>
    internal const string AppVersion = "1.0.0";
    /// <summary>
    /// The page opened by the download link on the update banner.
    /// </summary>
    private const string WebUrl = "https://screenshottool.example/";

    /// <summary>
    /// Stays null until CheckForUpdateAsync finds a newer remote version. Once it is set,
    /// ApplyLanguage re-renders the banner texts in the newly chosen language.
    /// </summary>
    private string? _updateVersion;

    /// <summary>Identifikátor globálnej klávesovej skratky pre výber oblasti.</summary>
    private const int HotkeyId = 0x5301;

    /// <summary>
    /// The Win32 WM_HOTKEY message. WndProc also checks that wParam equals HotkeyId, so only this
    /// window's own registration starts a capture.
    /// </summary>
    private const int WmHotkey = 0x0312;

    /// <summary>Jazyk rozhrania: "sk", "en", "cz" alebo "de"; predvolene slovenčina.</summary>
    private string _lang = "sk";
    /// <summary>
    /// The order must match the four columns of every TR array: index 0 Slovak, 1 English, 2 Czech,
    /// 3 German. LangIndex depends on this.
    /// </summary>
    private static readonly string[] Langs = ["sk", "en", "cz", "de"];

    /// <summary>
    /// Shared by every update check. The 10-second timeout makes a slow server throw inside
    /// GetStringAsync, and CheckForUpdateAsync's catch swallows that.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Bound as the list's ItemsSource. AddShotAsync inserts at index 0, so the newest shot is
    /// first, and SaveHistory writes entries in this order.
    /// </summary>
    private readonly ObservableCollection<HistoryVm> _history = [];

    /// <summary>Otvorené editory podľa cesty k obrázku — zistí, či je okno už otvorené.</summary>
    private readonly Dictionary<string, AnnotationWindow> _editors =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These four flags mirror the "after capture" and background checkboxes. LoadSettings fills
    /// them, ApplyLanguage pushes them into the controls, and Option_Changed reads them back.
    /// </summary>
    private bool _openEditor = true;
    private bool _copy = true;
    private bool _autoSave = true;
    private bool _background = true;
    private bool _isDark;
    private string _folder = DefaultFolder;
    private string _format = "png";
    /// <summary>
    /// Index into the delay combo, 0 to 3 (none, 3 s, 5 s, 10 s). ShotMath.DelaySeconds turns it
    /// into seconds for CaptureAsync.
    /// </summary>
    private int _delayIndex;
    /// <summary>
    /// Cast to and from comboHotkey.SelectedIndex. The enum values therefore have to line up with
    /// the item order Ctrl+Shift+S, Print Screen, Off that ApplyLanguage sets.
    /// </summary>
    private HotkeyChoice _hotkey;
    /// <summary>
    /// Zero until OnSourceInitialized. RegisterHotkey and UpdateTray return early while it is zero.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// True only when the last RegisterHotKey call succeeded. It decides whether hints, the tray
    /// menu and the tray balloon mention the shortcut.
    /// </summary>
    private bool _hotkeyOk;
    /// <summary>
    /// Persisted, so the first-hide balloon in Window_Closing is shown once and not on every hide.
    /// </summary>
    private bool _trayHintShown;
    /// <summary>
    /// Set only by ExitApp, so Window_Closing lets the close go through instead of hiding to the
    /// tray. Window_Closing resets it when an editor stays open.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Blocks a second CaptureAsync started from the hotkey, a button or the tray while one is
    /// still hiding windows or showing the selector.
    /// </summary>
    private bool _capturing;
    /// <summary>
    /// True while ApplyLanguage writes values into checkboxes and combos. Option_Changed and
    /// Hotkey_Changed then ignore the events these writes raise, instead of saving half-updated
    /// state.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The last status is kept as a key plus its arguments, so ApplyLanguage can re-render it in
    /// the new language through SetStatus.
    /// </summary>
    private string _statusKey = "st_ready";
    private object[] _statusArgs = [];
    /// <summary>
    /// Exists only while the background option is on and the window handle exists. UpdateTray
    /// creates and disposes it.
    /// </summary>
    private Forms.NotifyIcon? _tray;

    /// <summary>Testy: otvorené editory sa zobrazia mimo obrazovky.</summary>
    internal static bool EditorsOffscreen;

    /// <summary>
    /// Returns false when the key combination is already held by another application.
    /// RegisterHotkey stores that result in _hotkeyOk.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint mods, uint vk);

    /// <summary>
    /// Called before every re-registration and in OnClosed, so the hotkey id is never left bound to
    /// a closed window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Every key maps to exactly four texts in Langs order, because T indexes the array with
    /// LangIndex and a shorter array would throw. Texts with {0} or {1} are filled through F or
    /// string.Format. T itself is passed to AnnotationWindow, so the editor's texts come from this
    /// table too.
    /// </summary>
    internal static readonly Dictionary<string, string[]> TR = new()
    {
        ["subtitle"] = new[]
        {
            "Snímky obrazovky s popisom, šípkami a rozmazaním",
            "Screenshots with notes, arrows and blur",
            "Snímky obrazovky s popisem, šipkami a rozmazáním",
            "Screenshots mit Notizen, Pfeilen und Unschärfe",
        },
        ["cap_region"] = new[] { "Oblasť", "Region", "Oblast", "Bereich" },
        ["cap_window"] = new[] { "Okno", "Window", "Okno", "Fenster" },
        ["cap_full"] = new[] { "Celá obrazovka", "Full screen", "Celá obrazovka", "Ganzer Bildschirm" },
        ["cap_region_sub"] = new[] { "ťahaním myši", "drag with the mouse", "tažením myši", "mit der Maus ziehen" },
        ["cap_window_sub"] = new[] { "klik na okno", "click a window", "klik na okno", "Fenster anklicken" },
        ["cap_full_sub"] = new[] { "všetky monitory", "all monitors", "všechny monitory", "alle Monitore" },
        ["delay_label"] = new[] { "Oneskorenie:", "Delay:", "Zpoždění:", "Verzögerung:" },
        ["delay_none"] = new[] { "žiadne", "none", "žádné", "keine" },
        ["hotkey_info"] = new[]
        {
            "{0} — výber oblasti kedykoľvek, aj keď je okno zatvorené",
            "{0} — capture a region any time, even with the window closed",
            "{0} — výběr oblasti kdykoli, i když je okno zavřené",
            "{0} — Bereich jederzeit aufnehmen, auch bei geschlossenem Fenster",
        },
        ["hotkey_none"] = new[]
        {
            "Klávesová skratka je vypnutá",
            "Keyboard shortcut is off",
            "Klávesová zkratka je vypnutá",
            "Tastenkürzel ist aus",
        },
        ["hotkey_taken"] = new[]
        {
            "{0} už používa iná aplikácia — vyberte inú skratku.",
            "{0} is already used by another app — pick a different shortcut.",
            "{0} už používá jiná aplikace — vyberte jinou zkratku.",
            "{0} wird bereits von einer anderen App verwendet — wählen Sie ein anderes Kürzel.",
        },
        ["print_taken"] = new[]
        {
            "Print Screen si berie Windows (Nastavenia → Zjednodušenie ovládania → Klávesnica → „Otvoriť vystrihovanie klávesom Print Screen“). Vypnite to alebo zvoľte Ctrl+Shift+S.",
            "Windows uses Print Screen itself (Settings → Accessibility → Keyboard → “Use the Print screen key to open screen capture”). Turn it off or pick Ctrl+Shift+S.",
            "Print Screen si bere Windows (Nastavení → Usnadnění → Klávesnice → „Otevřít výstřižky klávesou Print Screen“). Vypněte to nebo zvolte Ctrl+Shift+S.",
            "Windows belegt die Druck-Taste selbst (Einstellungen → Barrierefreiheit → Tastatur → „Druck-Taste zum Öffnen der Bildschirmausschneidefunktion“). Ausschalten oder Strg+Umschalt+S wählen.",
        },
        ["after_header"] = new[] { "PO ZACHYTENÍ", "AFTER CAPTURE", "PO ZACHYCENÍ", "NACH DER AUFNAHME" },
        ["opt_editor"] = new[] { "Otvoriť v editore", "Open in the editor", "Otevřít v editoru", "Im Editor öffnen" },
        ["opt_copy"] = new[] { "Skopírovať do schránky", "Copy to clipboard", "Zkopírovat do schránky", "In die Zwischenablage kopieren" },
        ["opt_save"] = new[] { "Uložiť do priečinka", "Save to folder", "Uložit do složky", "In Ordner speichern" },
        ["btn_change"] = new[] { "Zmeniť…", "Change…", "Změnit…", "Ändern…" },
        ["format_label"] = new[] { "Formát:", "Format:", "Formát:", "Format:" },
        ["settings_header"] = new[]
        {
            "SKRATKA A POZADIE",
            "SHORTCUT AND BACKGROUND",
            "ZKRATKA A POZADÍ",
            "KÜRZEL UND HINTERGRUND",
        },
        ["hotkey_label"] = new[] { "Klávesová skratka:", "Keyboard shortcut:", "Klávesová zkratka:", "Tastenkürzel:" },
        ["hotkey_off_item"] = new[] { "Vypnutá", "Off", "Vypnutá", "Aus" },
        ["opt_background"] = new[]
        {
            "Po zatvorení bežať na pozadí (ikona pri hodinách)",
            "Keep running in the background when closed (icon by the clock)",
            "Po zavření běžet na pozadí (ikona u hodin)",
            "Nach dem Schließen im Hintergrund laufen (Symbol neben der Uhr)",
        },
        ["history"] = new[] { "HISTÓRIA", "HISTORY", "HISTORIE", "VERLAUF" },
        ["clear_history"] = new[] { "Vymazať históriu", "Clear history", "Vymazat historii", "Verlauf löschen" },
        ["clear_confirm"] = new[]
        {
            "Vymazať všetky snímky z histórie ({0})?\n\nSnímky uložené vo vašom priečinku zostanú.",
            "Remove all screenshots from the history ({0})?\n\nScreenshots saved in your folder are kept.",
            "Vymazat všechny snímky z historie ({0})?\n\nSnímky uložené ve vaší složce zůstanou.",
            "Alle Screenshots aus dem Verlauf entfernen ({0})?\n\nIn Ihrem Ordner gespeicherte Screenshots bleiben erhalten.",
        },
        ["empty_hint"] = new[]
        {
            "Zatiaľ žiadne snímky.\nStlačte {0} alebo tlačidlo vyššie.",
            "No screenshots yet.\nPress {0} or a button above.",
            "Zatím žádné snímky.\nStiskněte {0} nebo tlačítko výše.",
            "Noch keine Screenshots.\nDrücken Sie {0} oder eine Schaltfläche oben.",
        },
        ["empty_hint_plain"] = new[]
        {
            "Zatiaľ žiadne snímky.\nZačnite tlačidlom vyššie.",
            "No screenshots yet.\nStart with a button above.",
            "Zatím žádné snímky.\nZačněte tlačítkem výše.",
            "Noch keine Screenshots.\nBeginnen Sie mit einer Schaltfläche oben.",
        },
        ["tip_copy"] = new[] { "Kopírovať do schránky", "Copy to clipboard", "Kopírovat do schránky", "In die Zwischenablage kopieren" },
        ["tip_edit"] = new[] { "Upraviť (dvojklik)", "Edit (double-click)", "Upravit (dvojklik)", "Bearbeiten (Doppelklick)" },
        ["tip_folder"] = new[] { "Ukázať v priečinku", "Show in folder", "Ukázat ve složce", "Im Ordner anzeigen" },
        ["tip_delete"] = new[] { "Odstrániť z histórie", "Remove from history", "Odstranit z historie", "Aus dem Verlauf entfernen" },
        ["st_ready"] = new[] { "Pripravené", "Ready", "Připraveno", "Bereit" },
        ["st_added"] = new[] { "Snímka pridaná do histórie", "Screenshot added to the history", "Snímek přidán do historie", "Screenshot zum Verlauf hinzugefügt" },
        ["st_copied"] = new[] { "Skopírované do schránky", "Copied to clipboard", "Zkopírováno do schránky", "In die Zwischenablage kopiert" },
        ["st_saved"] = new[] { "Uložené: {0}", "Saved: {0}", "Uloženo: {0}", "Gespeichert: {0}" },
        ["st_copied_saved"] = new[] { "V schránke a uložené: {0}", "In the clipboard and saved: {0}", "Ve schránce a uloženo: {0}", "In der Zwischenablage und gespeichert: {0}" },
        ["st_cancelled"] = new[] { "Zrušené", "Cancelled", "Zrušeno", "Abgebrochen" },
        ["st_countdown"] = new[] { "Snímka o {0} s…", "Capturing in {0} s…", "Snímek za {0} s…", "Aufnahme in {0} s…" },
        ["err_capture"] = new[] { "Snímku sa nepodarilo vytvoriť: {0}", "Could not take the screenshot: {0}", "Snímek se nepodařilo vytvořit: {0}", "Screenshot fehlgeschlagen: {0}" },
        ["err_clipboard"] = new[]
        {
            "Schránku práve drží iná aplikácia — skúste znova",
            "Another app is holding the clipboard — try again",
            "Schránku právě drží jiná aplikace — zkuste znovu",
            "Eine andere App blockiert die Zwischenablage — erneut versuchen",
        },
        ["err_save"] = new[] { "Uloženie zlyhalo: {0}", "Saving failed: {0}", "Uložení selhalo: {0}", "Speichern fehlgeschlagen: {0}" },
        ["err_folder"] = new[]
        {
            "Priečinok {0} nie je dostupný — snímka je len v histórii",
            "Folder {0} is not available — the screenshot is only in the history",
            "Složka {0} není dostupná — snímek je jen v historii",
            "Ordner {0} ist nicht verfügbar — der Screenshot ist nur im Verlauf",
        },
        ["err_missing"] = new[] { "Súbor snímky chýba", "The screenshot file is missing", "Soubor snímku chybí", "Die Screenshot-Datei fehlt" },
        ["hint_region"] = new[]
        {
            "Ťahaním vyberte oblasť  ·  klik = okno  ·  Enter = celý monitor  ·  Esc zruší",
            "Drag to select an area  ·  click = window  ·  Enter = whole monitor  ·  Esc cancels",
            "Tažením vyberte oblast  ·  klik = okno  ·  Enter = celý monitor  ·  Esc zruší",
            "Bereich aufziehen  ·  Klick = Fenster  ·  Enter = ganzer Monitor  ·  Esc bricht ab",
        },
        ["hint_window"] = new[]
        {
            "Kliknite na okno  ·  Enter = celý monitor  ·  Esc zruší",
            "Click a window  ·  Enter = whole monitor  ·  Esc cancels",
            "Klikněte na okno  ·  Enter = celý monitor  ·  Esc zruší",
            "Fenster anklicken  ·  Enter = ganzer Monitor  ·  Esc bricht ab",
        },
        ["file_prefix"] = new[] { "Snímka obrazovky", "Screenshot", "Snímek obrazovky", "Bildschirmfoto" },
        ["pick_folder"] = new[] { "Vyberte priečinok pre snímky", "Choose a folder for screenshots", "Vyberte složku pro snímky", "Ordner für Screenshots wählen" },

        ["update_msg"] = new[]
        {
            "↑ Dostupná nová verzia v{0}  —",
            "↑ New version v{0} available  —",
            "↑ Dostupná nová verze v{0}  —",
            "↑ Neue Version v{0} verfügbar  —",
        },
        ["update_download"] = new[] { "Stiahnuť ↗", "Download ↗", "Stáhnout ↗", "Herunterladen ↗" },
        ["donate"] = new[] { "♥  Podporte vývoj", "♥  Support development", "♥  Podpořte vývoj", "♥  Entwicklung unterstützen" },
        ["tray_open"] = new[] { "Otvoriť Screenshot Tool", "Open Screenshot Tool", "Otevřít Screenshot Tool", "Screenshot Tool öffnen" },
        ["tray_exit"] = new[] { "Ukončiť", "Exit", "Ukončit", "Beenden" },
        ["tray_hint"] = new[]
        {
            "Screenshot Tool beží na pozadí — {0} urobí snímku kedykoľvek.",
            "Screenshot Tool keeps running — {0} takes a screenshot any time.",
            "Screenshot Tool běží na pozadí — {0} pořídí snímek kdykoli.",
            "Screenshot Tool läuft weiter — {0} macht jederzeit einen Screenshot.",
        },

        ["dims"] = new[] { "{0} × {1} px", "{0} × {1} px", "{0} × {1} px", "{0} × {1} px" },
        ["editor_title"] = new[] { "Screenshot Tool — úprava snímky", "Screenshot Tool — edit screenshot", "Screenshot Tool — úprava snímku", "Screenshot Tool — Screenshot bearbeiten" },
        ["editor_undo"] = new[] { "Späť", "Undo", "Zpět", "Rückgängig" },
        ["editor_redo"] = new[] { "Znova", "Redo", "Znovu", "Wiederholen" },
        ["editor_clear"] = new[] { "Zmazať kresbu", "Clear drawing", "Smazat kresbu", "Zeichnung löschen" },
        ["editor_close"] = new[] { "Zavrieť", "Close", "Zavřít", "Schließen" },
        ["editor_copy"] = new[] { "Kopírovať", "Copy", "Kopírovat", "Kopieren" },
        ["editor_save"] = new[] { "Uložiť", "Save", "Uložit", "Speichern" },
        ["editor_save_as"] = new[] { "Uložiť ako…", "Save as…", "Uložit jako…", "Speichern unter…" },
        ["editor_save_tip"] = new[]
        {
            "Uloží a zavrie (Ctrl+S uloží bez zavretia)",
            "Saves and closes (Ctrl+S saves without closing)",
            "Uloží a zavře (Ctrl+S uloží bez zavření)",
            "Speichert und schließt (Strg+S speichert ohne Schließen)",
        },
        ["editor_zoom_tip"] = new[]
        {
            "Priblíženie (Ctrl + koliesko myši)",
            "Zoom (Ctrl + mouse wheel)",
            "Přiblížení (Ctrl + kolečko myši)",
            "Zoom (Strg + Mausrad)",
        },
        ["editor_fit"] = new[] { "Prispôsobiť", "Fit", "Přizpůsobit", "Einpassen" },
        ["editor_copied"] = new[] { "Skopírované do schránky", "Copied to clipboard", "Zkopírováno do schránky", "In die Zwischenablage kopiert" },
        ["editor_saved"] = new[] { "Uložené", "Saved", "Uloženo", "Gespeichert" },
        ["editor_saved_to"] = new[] { "Uložené: {0}", "Saved: {0}", "Uloženo: {0}", "Gespeichert: {0}" },
        // Otázka pri pokuse zavrieť editor s neuloženou kresbou.
        ["editor_unsaved"] = new[]
        {
            "Uložiť zmeny v snímke?",
            "Save the changes to this screenshot?",
            "Uložit změny ve snímku?",
            "Änderungen am Screenshot speichern?",
        },
        ["tool_arrow"] = new[] { "Šípka", "Arrow", "Šipka", "Pfeil" },
        ["tool_line"] = new[] { "Čiara", "Line", "Čára", "Linie" },
        ["tool_rect"] = new[] { "Obdĺžnik (Shift = štvorec)", "Rectangle (Shift = square)", "Obdélník (Shift = čtverec)", "Rechteck (Umschalt = Quadrat)" },
        ["tool_ellipse"] = new[] { "Elipsa (Shift = kruh)", "Ellipse (Shift = circle)", "Elipsa (Shift = kruh)", "Ellipse (Umschalt = Kreis)" },
        ["tool_highlight"] = new[] { "Zvýrazňovač", "Highlighter", "Zvýrazňovač", "Textmarker" },
        ["tool_text"] = new[] { "Text", "Text", "Text", "Text" },
        ["tool_step"] = new[] { "Očíslovaný krok", "Numbered step", "Očíslovaný krok", "Nummerierter Schritt" },
        ["tool_pen"] = new[] { "Pero", "Pen", "Pero", "Stift" },
        ["tool_blur"] = new[] { "Rozmazať citlivé údaje", "Blur sensitive data", "Rozmazat citlivé údaje", "Sensible Daten verpixeln" },
        ["tool_crop"] = new[] { "Orezať", "Crop", "Oříznout", "Zuschneiden" },
        ["tool_eraser"] = new[] { "Guma", "Eraser", "Guma", "Radierer" },
        ["width_thin"] = new[] { "Tenká", "Thin", "Tenká", "Dünn" },
        ["width_medium"] = new[] { "Stredná", "Medium", "Střední", "Mittel" },
        ["width_thick"] = new[] { "Hrubá", "Thick", "Silná", "Dick" },
        ["color_custom"] = new[] { "Vlastná farba…", "Custom colour…", "Vlastní barva…", "Eigene Farbe…" },
        ["hint_crop"] = new[]
        {
            "Ťahaním vyberte, čo ponechať — kresba sa zachová",
            "Drag over what to keep — your drawing is kept",
            "Tažením vyberte, co ponechat — kresba zůstane",
            "Ziehen Sie über den Teil, der bleiben soll — Zeichnungen bleiben erhalten",
        },
        ["hint_blur"] = new[]
        {
            "Ťahaním označte, čo skryť — pixely sa naozaj prepíšu",
            "Drag over what to hide — the pixels are really replaced",
            "Tažením označte, co skrýt — pixely se opravdu přepíšou",
            "Ziehen Sie über das, was verborgen werden soll — die Pixel werden wirklich ersetzt",
        },
        ["hint_eraser"] = new[]
        {
            "Kliknite alebo prejdite cez kresbu, ktorú chcete zmazať",
            "Click or drag over a drawing to remove it",
            "Klikněte nebo přejeďte přes kresbu, kterou chcete smazat",
            "Klicken oder ziehen Sie über eine Zeichnung, um sie zu entfernen",
        },
        ["hint_text"] = new[]
        {
            "Kliknite a píšte  ·  Enter potvrdí  ·  Shift+Enter nový riadok",
            "Click and type  ·  Enter confirms  ·  Shift+Enter new line",
            "Klikněte a pište  ·  Enter potvrdí  ·  Shift+Enter nový řádek",
            "Klicken und tippen  ·  Enter bestätigt  ·  Umschalt+Enter neue Zeile",
        },
        ["hint_step"] = new[]
        {
            "Každý klik pridá ďalšie číslo",
            "Each click adds the next number",
            "Každý klik přidá další číslo",
            "Jeder Klick fügt die nächste Nummer hinzu",
        },
    };

    /// <summary>
    /// The order of steps matters. ImagesDir has to exist before history is loaded or shots are
    /// written. Settings are read before ApplyTheme, so _isDark picks the right dictionary before
    /// the XAML loads. ApplyLanguage runs after LoadHistory, so the count and empty hint reflect
    /// loaded items.
    /// </summary>
    public MainWindow()
    {
        Directory.CreateDirectory(ImagesDir);
        LoadSettings();
        ApplyTheme();
        InitializeComponent();
        lstHistory.ItemsSource = _history;
        LoadHistory();
        ApplyLanguage();
        // Started without awaiting: the constructor returns while the request is pending, and the
        // banner is filled in later on the UI thread.
        CheckForUpdateAsync();
    }

    /// <summary>
    /// A read-only view of the history list for callers outside the window.
    /// </summary>
    internal IReadOnlyList<HistoryVm> History => _history;

    /// <summary>
    /// An unknown code makes IndexOf return -1, and Math.Max turns that into 0, which is Slovak.
    /// For example, "cz" gives 2.
    /// </summary>
    private int LangIndex => Math.Max(0, Array.IndexOf(Langs, _lang));

    /// <summary>
    /// A key missing from TR comes back unchanged as its own text instead of throwing.
    /// </summary>
    internal string T(string key)
    {
        return TR.TryGetValue(key, out var texts) ? texts[LangIndex] : key;
    }

    /// <summary>
    /// Fills the placeholders of the translated text using the current culture. For example,
    /// F("st_saved", path) in English gives "Saved: " followed by the path.
    /// </summary>
    private string F(string key, params object[] args)
    {
        return string.Format(T(key), args);
    }

    /// <summary>
    /// Maps the interface code to a culture. "cz" maps to cs-CZ, and any unknown value falls back
    /// to sk-SK.
    /// </summary>
    internal CultureInfo Culture => CultureInfo.GetCultureInfo(_lang switch
    {
        "en" => "en-GB",
        "cz" => "cs-CZ",
        "de" => "de-DE",
        _ => "sk-SK",
    });

    /// <summary>
    /// Stavový riadok sa ukladá ako kľúč — pri prepnutí jazyka sa vykreslí v novom jazyku.
    /// </summary>
    private void SetStatus(string key, params object[] args)
    {
        _statusKey = key;
        _statusArgs = args;
        // With no arguments the raw text is shown. string.Format therefore never runs on a text
        // whose placeholder would be left unfilled, which would throw a FormatException.
        lblStatus.Text = args.Length == 0 ? T(key) : F(key, args);
    }

    private void ApplyLanguage()
    {
        // Setting SelectedIndex and IsChecked below raises the controls' change handlers. The flag
        // keeps them from reading and saving a half-updated form.
        _loading = true;
        tbSubtitle.Text = T("subtitle");
        lblRegion.Text = T("cap_region");
        lblRegionSub.Text = T("cap_region_sub");
        lblWindow.Text = T("cap_window");
        lblWindowSub.Text = T("cap_window_sub");
        lblFull.Text = T("cap_full");
        lblFullSub.Text = T("cap_full_sub");
        lblDelay.Text = T("delay_label");
        // Replacing ItemsSource clears the selection, which is why the index is set again on the
        // next line.
        comboDelay.ItemsSource = new[] { T("delay_none"), "3 s", "5 s", "10 s" };
        comboDelay.SelectedIndex = _delayIndex;
        lblAfterHeader.Text = T("after_header");
        chkEditor.Content = T("opt_editor");
        chkEditor.IsChecked = _openEditor;
        chkCopy.Content = T("opt_copy");
        chkCopy.IsChecked = _copy;
        chkSave.Content = T("opt_save");
        chkSave.IsChecked = _autoSave;
        lblFormat.Text = T("format_label");
        // Index 1 is JPG and index 0 is PNG. Any stored format other than "jpg" shows as PNG.
        comboFormat.SelectedIndex = _format == "jpg" ? 1 : 0;
        btnFolder.Content = T("btn_change");
        lblFolder.Text = _folder;
        lblFolder.ToolTip = _folder;
        lblSettingsHeader.Text = T("settings_header");
        lblHotkey.Text = T("hotkey_label");
        // The first two labels stay untranslated. Only "off" changes with the language, and the
        // positions must match HotkeyChoice.
        comboHotkey.ItemsSource = new[] { "Ctrl+Shift+S", "Print Screen", T("hotkey_off_item") };
        comboHotkey.SelectedIndex = (int)_hotkey;
        chkBackground.Content = T("opt_background");
        chkBackground.IsChecked = _background;
        lblHistory.Text = T("history");
        btnClearHistory.Content = T("clear_history");
        btnDonate.Content = T("donate");
        lblVersion.Text = "v" + AppVersion;
        // Banner texts are rebuilt only once an update has been found. Until then, the banner
        // stays hidden and empty.
        if (_updateVersion != null)
        {
            lblBannerMsg.Text = string.Format(T("update_msg"), _updateVersion);
            lblBannerDownload.Text = T("update_download");
        }

        // Cleared before the helper calls below, which set texts, visibility and the tray menu but
        // no option values.
        _loading = false;
        UpdateEnabled();
        UpdateHotkeyTexts();
        // Re-renders the stored status in the new language, with its original arguments.
        SetStatus(_statusKey, _statusArgs);
        foreach (var h in _history)
        {
            // Each history item rebuilds its translated button texts.
            h.Refresh(); // Tooltipy tlačidiel v zozname.
        }
        UpdateLangButtons();
        // The tray menu items carry translated captions, so the menu is rebuilt on every language
        // switch.
        BuildTrayMenu();
    }

    private void UpdateLangButtons()
    {
        // The accent brush for the active language button. Inactive buttons take their colours
        // from theme resources instead.
        var accent = new SolidColorBrush(Color.FromRgb(8, 145, 178));
        foreach (var b in new[] { btnLangSK, btnLangEN, btnLangCZ, btnLangDE })
        {
            var active = (string)b.Tag == _lang;
            b.Background = active ? accent : Brushes.Transparent;
            // FindResource copies the current theme brush, so the border does not follow a later
            // theme switch. BtnTheme_Click calls this method again for that reason.
            b.BorderBrush = active ? accent : (Brush)FindResource("ThemeBorder");
            if (active)
            {
                b.Foreground = Brushes.White;
            }
            else
            {
                // A resource reference, unlike the fixed white of the active button, keeps
                // following the theme.
                b.SetResourceReference(ForegroundProperty, "ThemeText2");
            }
        }
    }

    private void BtnLang_Click(object sender, RoutedEventArgs e)
    {
        // Each language button carries its code in Tag. A sender without a string Tag is ignored.
        if (sender is not FrameworkElement { Tag: string lang })
        {
            return;
        }
        _lang = lang;
        try
        {
            // The language goes to its own file rather than into settings.dat. A failed write is
            // ignored, and the switch still applies for this session.
            File.WriteAllText(LangPath, _lang);
        }
        catch
        {
        }
        ApplyLanguage();
    }

    private void UpdateEnabled()
    {
        // The format and folder only matter when automatic saving is on, so they are disabled and
        // dimmed otherwise.
        comboFormat.IsEnabled = btnFolder.IsEnabled = _autoSave;
        lblFolder.Opacity = _autoSave ? 1 : 0.5;
        btnClearHistory.Visibility = _history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        lblEmptyHint.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty hint names the shortcut only when it is actually registered.
        lblEmptyHint.Text = _hotkeyOk ? F("empty_hint", Hotkeys.Label(_hotkey)) : T("empty_hint_plain");
        // The count is added only when items exist. For example, five entries in English show
        // "HISTORY  ·  5".
        lblHistory.Text = _history.Count > 0 ? $"{T("history")}  ·  {_history.Count}" : T("history");
    }

    private void BtnTheme_Click(object sender, RoutedEventArgs e)
    {
        _isDark = !_isDark;
        // The theme is swapped first, then the language buttons are recoloured because their
        // borders hold copied brushes, and then the choice is persisted.
        ApplyTheme();
        UpdateLangButtons();
        SaveSettings();
    }

    private void ApplyTheme()
    {
        var style = _isDark ? "DarkTheme" : "LightTheme";
        // A pack URI into the component of the assembly named "Screenshot Tool", pointing at
        // Themes/LightTheme.xaml or Themes/DarkTheme.xaml.
        var dict = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Screenshot Tool;component/Themes/{style}.xaml"),
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        // Clearing removes every merged dictionary of the application. The theme therefore has to
        // be the only dictionary merged there, or anything else would be dropped on each switch.
        merged.Clear();
        merged.Add(dict);
    }

    #region Nastavenia

    private void LoadSettings()
    {
        // Reads the stored key/value map. SaveSettings writes each flag as "1" or "0".
        var s = ShotSettings.Load(SettingsPath);
        _isDark = ShotSettings.Flag(s, "dark", false);
        _openEditor = ShotSettings.Flag(s, "editor", true);
        _copy = ShotSettings.Flag(s, "copy", true);
        _autoSave = ShotSettings.Flag(s, "save", true);
        _background = ShotSettings.Flag(s, "background", true);
        _trayHintShown = ShotSettings.Flag(s, "trayhint", false);

        // A missing or blank folder keeps DefaultFolder.
        if (s.TryGetValue("folder", out var folder) && !string.IsNullOrWhiteSpace(folder))
        {
            _folder = folder;
        }

        // Anything other than exactly "jpg" becomes "png".
        _format = s.TryGetValue("format", out var format) && format == "jpg" ? "jpg" : "png";

        // Only the whole numbers 0 to 3 are accepted. A stored "7" or "abc" falls back to 0, which
        // means no delay.
        _delayIndex = s.TryGetValue("delay", out var delay) && int.TryParse(delay, out var dl)
            && dl is >= 0 and <= 3 ? dl : 0;

        // null is passed when no hotkey is stored.
        _hotkey = Hotkeys.Parse(s.TryGetValue("hotkey", out var hk) ? hk : null);

        // Jazyk sa ukladá bokom do vlastného súboru.
        try
        {
            // The file content is trimmed and accepted only if it is one of the four codes.
            // Otherwise, and on any read error, the language stays Slovak.
            if (File.Exists(LangPath))
            {
                var lang = File.ReadAllText(LangPath).Trim();
                if (Langs.Contains(lang))
                {
                    _lang = lang;
                }
            }
        }
        catch
        {
        }
    }

    private void SaveSettings()
    {
        try
        {
            // The whole map is written on every save, so each key reflects the current fields. Any
            // write error is swallowed so that saving never interrupts the interface.
            ShotSettings.Save(SettingsPath, new Dictionary<string, string>
            {
                ["dark"] = _isDark ? "1" : "0",
                ["editor"] = _openEditor ? "1" : "0",
                ["copy"] = _copy ? "1" : "0",
                ["save"] = _autoSave ? "1" : "0",
                ["background"] = _background ? "1" : "0",
                ["trayhint"] = _trayHintShown ? "1" : "0",
                ["folder"] = _folder,
                ["format"] = _format,
                ["delay"] = _delayIndex.ToString(CultureInfo.InvariantCulture),
                ["hotkey"] = Hotkeys.Key(_hotkey),
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// A shared handler for the option checkboxes and combos. It reads every control at once
    /// instead of looking at the sender, so any single change stores a consistent set.
    /// </summary>
    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        // IsInitialized is false while InitializeComponent runs, when values set in XAML can fire
        // this handler before all controls exist.
        if (_loading || !IsInitialized)
        {
            return;
        }
        _openEditor = chkEditor.IsChecked == true;
        _copy = chkCopy.IsChecked == true;
        _autoSave = chkSave.IsChecked == true;
        _background = chkBackground.IsChecked == true;
        _format = comboFormat.SelectedIndex == 1 ? "jpg" : "png";
        // The index is -1 while ApplyLanguage replaces the items. The previous delay is then kept
        // rather than storing -1.
        if (comboDelay.SelectedIndex >= 0)
        {
            _delayIndex = comboDelay.SelectedIndex;
        }
        UpdateEnabled();
        // Turning the background option on or off creates or removes the tray icon immediately.
        UpdateTray();
        SaveSettings();
    }

    private void BtnFolder_Click(object sender, RoutedEventArgs e)
    {
        // Opens in the current folder if it still exists, otherwise in the user's Pictures folder.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = T("pick_folder"),
            InitialDirectory = Directory.Exists(_folder)
                ? _folder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        // The new folder applies to the next AddShotAsync and to editors opened afterwards. Shots
        // already saved stay where they are.
        _folder = dlg.FolderName;
        lblFolder.Text = _folder;
        lblFolder.ToolTip = _folder;
        SaveSettings();
    }

    private void LblFolder_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the folder label opens it only when automatic saving is on and the folder
        // exists.
        if (_autoSave && Directory.Exists(_folder))
        {
            SafeShell.OpenFolder(_folder);
        }
    }

    #endregion

    #region Globálna klávesová skratka (tray + hotkey)

    /// <summary>
    /// All private data (history images, history.json, settings.dat, lang.dat) lives under a
    /// ScreenshotTool folder in the roaming application data folder.
    /// </summary>
    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ScreenshotTool");

    internal static string ImagesDir => Path.Combine(Root, "images");
    private static string HistoryPath => Path.Combine(Root, "history.json");
    private static string SettingsPath => Path.Combine(Root, "settings.dat");
    private static string LangPath => Path.Combine(Root, "lang.dat");

    /// <summary>
    /// Pictures\Screenshots, used until the settings supply another folder.
    /// </summary>
    internal static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        "Screenshots");

    internal bool HotkeyRegistered => _hotkeyOk;

    /// <summary>
    /// The native handle exists only from this point on. The message hook for WM_HOTKEY, the hotkey
    /// registration and the tray icon are therefore set up here.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_hwnd)!.AddHook(WndProc);
        RegisterHotkey();
        UpdateTray();
    }

    /// <summary>
    /// Handles only this window's hotkey message. All other messages are left for WPF with handled
    /// untouched.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            // Not awaited. CaptureAsync catches and reports its own errors, and its _capturing
            // guard drops key repeats.
            CaptureAsync(CaptureMode.Region);
        }
        return nint.Zero;
    }

    private void RegisterHotkey()
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }
        // Unregistering first frees HotkeyId, so the same id can be registered again with the
        // newly chosen keys.
        UnregisterHotKey(_hwnd, HotkeyId);
        // When Hotkeys.Keys yields null, the pattern fails and RegisterHotKey is not called, so
        // _hotkeyOk becomes false without a native call.
        _hotkeyOk = Hotkeys.Keys(_hotkey) is { } k && RegisterHotKey(_hwnd, HotkeyId, k.Mod, k.Key);
        UpdateHotkeyTexts();
        UpdateEnabled();
    }

    private void Hotkey_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while ApplyLanguage fills the combo, during initialisation, or
        // while replacing the items clears the selection.
        if (_loading || !IsInitialized || comboHotkey.SelectedIndex < 0)
        {
            return;
        }
        _hotkey = (HotkeyChoice)comboHotkey.SelectedIndex;
        RegisterHotkey();
        // The tray menu shows the shortcut next to the region item, so it follows the new choice.
        BuildTrayMenu();
        SaveSettings();
    }

    private void UpdateHotkeyTexts()
    {
        var label = Hotkeys.Label(_hotkey);
        // Three cases: a registered key shows the info text, the Off choice shows the "off" text,
        // and a failed registration leaves this empty so that only the warning below speaks.
        lblHotkeyInfo.Text = _hotkeyOk
            ? F("hotkey_info", label)
            : _hotkey == HotkeyChoice.Off
                ? T("hotkey_none")
                : ""; // zlyhalý zápis nastaví varovanie nižšie.
        // A warning appears only after a real attempt. Before the handle exists, _hotkeyOk is
        // false simply because nothing has been tried yet.
        var failed = !_hotkeyOk && _hotkey != HotkeyChoice.Off && _hwnd != nint.Zero;
        lblHotkeyWarn.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        // Print Screen gets its own message pointing at the Windows setting that takes that key.
        // Other keys get the generic "used by another app" text.
        lblHotkeyWarn.Text = _hotkey == HotkeyChoice.PrintScreen ? T("print_taken") : F("hotkey_taken", label);
    }

    private void UpdateTray()
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }
        // The tray icon is taken from the running executable. If extraction fails, the generic
        // application icon is used.
        if (_background && _tray is null)
        {
            System.Drawing.Icon? icon = null;
            try
            {
                icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            }
            catch
            {
            }
            _tray = new Forms.NotifyIcon
            {
                Text = "Screenshot Tool",
                Icon = icon ?? System.Drawing.SystemIcons.Application,
                Visible = true,
            };
            // A left click brings the main window back. The right-click menu comes from
            // ContextMenuStrip, built by BuildTrayMenu.
            _tray.MouseClick += (_, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left)
                {
                    ShowMain();
                }
            };
            BuildTrayMenu();
        }
        else if (!_background && _tray is not null)
        {
            // The icon is hidden before it is disposed, so it leaves the notification area at
            // once.
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }

    private void BuildTrayMenu()
    {
        if (_tray is null)
        {
            return;
        }
        // The menu is rebuilt from scratch on each language or hotkey change. The old strip is
        // disposed only after the new one is attached.
        var menu = new Forms.ContextMenuStrip();
        // When the hotkey is registered, its label is appended after a tab to the region item's
        // caption.
        menu.Items.Add(T("cap_region") + (_hotkeyOk ? "\t" + Hotkeys.Label(_hotkey) : ""),
            null, (_, _) => CaptureAsync(CaptureMode.Region));
        menu.Items.Add(T("cap_window"), null, (_, _) => CaptureAsync(CaptureMode.Window));
        menu.Items.Add(T("cap_full"), null, (_, _) => CaptureAsync(CaptureMode.Full));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(T("tray_open"), null, (_, _) => ShowMain());
        menu.Items.Add(T("tray_exit"), null, (_, _) => ExitApp());
        var old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = menu;
        old?.Dispose();
    }

    internal void ShowMain()
    {
        // Show brings the window back from a tray hide, a minimised window is restored, and
        // Activate moves it to the front.
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void ExitApp()
    {
        // Marks a real exit, so Window_Closing does not turn this Close into a hide.
        _exiting = true;
        Close();
    }

    #endregion

    #region Snímanie

    private void BtnRegion_Click(object sender, RoutedEventArgs e) => CaptureAsync(CaptureMode.Region);
    private void BtnWindow_Click(object sender, RoutedEventArgs e) => CaptureAsync(CaptureMode.Window);
    private void BtnFull_Click(object sender, RoutedEventArgs e) => CaptureAsync(CaptureMode.Full);

    /// <summary>
    /// Steps: guard against overlap, hide the app's windows, wait, grab the desktop, choose a
    /// rectangle, restore the windows, then crop and store the shot. Every path resets _capturing
    /// in finally.
    /// </summary>
    internal async Task CaptureAsync(CaptureMode mode)
    {
        if (_capturing)
        {
            return;
        }
        _capturing = true;

        // Okná, ktoré sú práve viditeľné — pred snímaním sa skryjú a potom sa znova ukážu.
        var visible = Application.Current.Windows.OfType<Window>().Where(w =>
            w.IsVisible && w is not SelectorWindow).ToList();
        try
        {
            var delay = ShotMath.DelaySeconds(_delayIndex);
            if (delay > 0)
            {
                // The countdown shows only the total delay; the status does not tick down.
                SetStatus("st_countdown", delay);
            }
            foreach (var w in visible)
            {
                w.Hide();
            }
            // Waits the chosen delay, for example 5 seconds as 5000 ms, or otherwise 300 ms so the
            // hidden windows have disappeared from the screen before the grab.
            await Task.Delay(delay > 0 ? delay * 1000 : 300);

            // Grabs the whole virtual desktop in one bitmap. Full mode then keeps the entire
            // bitmap as the rectangle.
            var (screen, virtualBounds) = ScreenGrab.CaptureDesktop();
            Int32Rect? rect;
            if (mode == CaptureMode.Full)
            {
                rect = new Int32Rect(0, 0, screen.PixelWidth, screen.PixelHeight);
            }
            else
            {
                var selector = new SelectorWindow(screen, virtualBounds, ScreenGrab.VisibleWindows(), mode,
                    T(mode == CaptureMode.Window ? "hint_window" : "hint_region"));
                // ShowDialog blocks until the selector closes. Its Result is the chosen rectangle
                // within the grabbed bitmap, and null means nothing was chosen.
                selector.ShowDialog();
                rect = selector.Result;
            }

            // The windows come back before the shot is stored, so an editor opens over a visible
            // app. Clearing the list stops the catch below from showing them a second time.
            Restore(visible);
            visible.Clear();

            // A null or empty rectangle counts as a cancel. The finally block still resets the
            // guard.
            if (rect is not { } r || r.IsEmpty)
            {
                SetStatus("st_cancelled");
                return;
            }
            await AddShotAsync(ImageFiles.Crop(screen, r));
        }
        catch (Exception ex)
        {
            // Any failure, including one from AddShotAsync, brings hidden windows back, writes the
            // crash log and shows the message in the status line.
            Restore(visible);
            CrashLog.Write("capture", ex);
            SetStatus("err_capture", ex.Message);
        }
        finally
        {
            _capturing = false;
        }
    }

    /// <summary>
    /// Each Show has its own try, so a window that was closed in the meantime, where Show throws,
    /// does not keep the others hidden.
    /// </summary>
    private static void Restore(IEnumerable<Window> windows)
    {
        foreach (var w in windows)
        {
            try
            {
                w.Show();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Spracuje zachytenú snímku — na pozadí ju uloží (PNG do histórie, voliteľne do priečinka), pridá ju do
    /// zoznamu, skopíruje do schránky a podľa nastavenia otvorí v editore.
    /// </summary>
    internal async Task<HistoryVm> AddShotAsync(BitmapSource shot)
    {
        // Taken once, so the history entry and the saved file name carry the same time.
        var time = DateTime.Now;
        var entry = new HistoryEntry
        {
            FileName = Guid.NewGuid().ToString("N") + ".png",
            Time = time,
            Width = shot.PixelWidth,
            Height = shot.PixelHeight,
        };
        var histPath = Path.Combine(ImagesDir, entry.FileName);
        // Copied on the UI thread before Task.Run, so the background work sees the settings as
        // they were at capture time and does not call T off that thread.
        var autoSave = _autoSave;
        var folder = _folder;
        var ext = ShotNames.Extension(_format);
        var prefix = T("file_prefix");
        string? saved = null;
        string? folderError = null;

        await Task.Run(() =>
        {
            // Saving the history copy is not wrapped in a try. A failure here fails the whole call
            // and reaches the caller's catch.
            ImageFiles.Save(shot, histPath, 92);
            if (!autoSave)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(folder);
                // UniquePath keeps an existing file with the same name from being overwritten.
                saved = ShotNames.UniquePath(folder, ShotNames.FileName(prefix, time, ext));
                ImageFiles.Save(shot, saved, 92);
            }
            catch (Exception ex)
            {
                // A folder failure does not lose the shot: the history copy exists, SavedPath
                // stays null, and the error decides the status below.
                saved = null;
                folderError = ex.Message;
            }
        });

        entry.SavedPath = saved;
        var vm = new HistoryVm(entry, this);
        _history.Insert(0, vm);
        // Prune is given all entries, newest first, with the limit. Each entry it returns is
        // dropped from the list and its history image is deleted.
        foreach (var old in ShotHistory.Prune(_history.Select(h => h.Entry).ToList(), ShotHistory.MaxItems))
        {
            // Entries are matched by reference to the HistoryEntry objects that were passed in.
            var h = _history.FirstOrDefault(x => x.Entry == old);
            if (h is not null)
            {
                _history.Remove(h);
                TryDelete(h.FullPath);
            }
        }
        SaveHistory();
        UpdateEnabled();
        lstHistory.SelectedItem = vm;
        lstHistory.ScrollIntoView(vm);

        // The clipboard is tried only when copying is on, so copied is false otherwise.
        var copied = _copy && ImageFiles.TryCopyToClipboard(shot);
        // The status is chosen by priority: folder error, clipboard failure, copied and saved,
        // copied, saved, added. For example, with both options on and both succeeding, it shows
        // "st_copied_saved" with the saved path.
        if (folderError is not null)
        {
            SetStatus("err_folder", folder);
        }
        else if (_copy && !copied)
        {
            SetStatus("err_clipboard");
        }
        else if (copied && saved is not null)
        {
            SetStatus("st_copied_saved", saved);
        }
        else if (copied)
        {
            SetStatus("st_copied");
        }
        else if (saved is not null)
        {
            SetStatus("st_saved", saved);
        }
        else
        {
            SetStatus("st_added");
        }

        if (_openEditor)
        {
            OpenEditor(vm, shot);
        }
        else if (!IsVisible)
        {
            _tray?.ShowBalloonTip(2500, "Screenshot Tool", lblStatus.Text, Forms.ToolTipIcon.Info);
        }
        return vm;
    }

    /// <summary>
    /// Otvorí editor pre položku histórie — jeden editor na snímku; ak je už otvorený,
    /// len ho vyvolá do popredia.
    /// </summary>
    internal AnnotationWindow OpenEditor(HistoryVm vm, BitmapSource? image = null)
    {
        // Editors are keyed by history image path, ignoring case. A second request for the same
        // shot only brings the existing editor forward.
        if (_editors.TryGetValue(vm.FullPath, out var open))
        {
            open.Activate();
            return open;
        }
        // When the caller passes no image, it is loaded from the history file. A load failure
        // propagates to the caller.
        image ??= ImageFiles.Load(vm.FullPath);
        // The editor gets the T delegate for its texts, the history path it edits, the saved
        // copy's path, a default folder (the user folder when saving is on, else Pictures) and the
        // file name prefix.
        var editor = new AnnotationWindow(
            image,
            T,
            vm.FullPath,
            vm.Entry.SavedPath,
            _autoSave ? _folder : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            T("file_prefix"));

        // Editor nemá byť väčší ako pracovná plocha obrazovky.
        var area = SystemParameters.WorkArea;
        // The editor is capped at 94 % of the work area. For example, a 1920×1040 work area allows
        // at most 1804.8×977.6.
        editor.Width = Math.Min(editor.Width, area.Width * 0.94);
        editor.Height = Math.Min(editor.Height, area.Height * 0.94);
        // After a save, a crop may have changed the size. The entry takes the flattened image's
        // size, the thumbnail is rebuilt, and the history file is rewritten.
        editor.Saved += flat =>
        {
            vm.Entry.Width = flat.PixelWidth;
            vm.Entry.Height = flat.PixelHeight;
            vm.InvalidateThumbnail();
            SaveHistory();
        };
        // Removing the editor on close lets the next request open a new one. DeleteItem,
        // ClearHistory and Window_Closing rely on this dictionary too.
        editor.Closed += (_, _) => _editors.Remove(vm.FullPath);
        _editors[vm.FullPath] = editor;
        if (EditorsOffscreen)
        {
            // Testy: editor sa otvorí mimo obrazovky a bez aktivácie.
            editor.WindowStartupLocation = WindowStartupLocation.Manual;
            // Positioned far left of any monitor and shown without activation.
            editor.Left = -14000;
            editor.Top = 0;
            editor.ShowActivated = false;
        }
        editor.Show();
        editor.Activate();
        return editor;
    }

    private void LoadHistory()
    {
        // Entries without a stored size get one read from the image's first frame. If that read
        // fails, the entry is still listed with its unknown size.
        foreach (var entry in ShotHistory.Load(HistoryPath, ImagesDir))
        {
            if (entry.Width <= 0 || entry.Height <= 0)
            {
                try
                {
                    using var s = File.OpenRead(Path.Combine(ImagesDir, entry.FileName));
                    // DelayCreation with no caching reads the frame's size without keeping decoded
                    // pixels. The using block closes the file afterwards.
                    var frame = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None).Frames[0];
                    entry.Width = frame.PixelWidth;
                    entry.Height = frame.PixelHeight;
                }
                catch
                {
                }
            }
            _history.Add(new HistoryVm(entry, this));
        }
    }

    private void SaveHistory()
    {
        try
        {
            // The whole list is written in display order. Failures are ignored and the in-memory
            // list stays as it is.
            ShotHistory.Save(HistoryPath, _history.Select(h => h.Entry));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing file and any delete error are both ignored, so callers can always continue with
    /// list removal.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    #endregion

    #region Položky histórie

    /// <summary>
    /// Item buttons carry their HistoryVm in Tag. Any other sender gives null.
    /// </summary>
    private static HistoryVm? ItemOf(object sender) => (sender as FrameworkElement)?.Tag as HistoryVm;

    /// <summary>Načíta snímku zo súboru; pri chybe oznámi stav a vráti null.</summary>
    private BitmapSource? LoadOrReport(HistoryVm vm)
    {
        try
        {
            return ImageFiles.Load(vm.FullPath);
        }
        catch
        {
            // Reports the problem in the status line; callers then skip their action because null
            // comes back.
            SetStatus("err_missing");
            return null;
        }
    }

    private void ItemCopy_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } vm && LoadOrReport(vm) is { } img)
        {
            // The image is reloaded from the history file, so any edits saved there are copied
            // too.
            SetStatus(ImageFiles.TryCopyToClipboard(img) ? "st_copied" : "err_clipboard");
        }
    }

    private void ItemEdit_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } vm && LoadOrReport(vm) is { } img)
        {
            OpenEditor(vm, img);
        }
    }

    private void ItemFolder_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } vm)
        {
            return;
        }
        // Ak je snímka uložená do priečinka, ukážeme ju tam; inak obrázok v histórii.
        var path = vm.Entry.SavedPath is { } saved && File.Exists(saved) ? saved : vm.FullPath;
        SafeShell.SelectFile(path);
    }

    private void ItemDelete_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } vm)
        {
            DeleteItem(vm);
        }
    }

    internal void DeleteItem(HistoryVm vm)
    {
        // An item whose editor is open cannot be deleted. Its editor is brought forward instead,
        // and nothing is removed.
        if (_editors.TryGetValue(vm.FullPath, out var open))
        {
            open.Activate(); // Bola by to strata rozpracovanej úpravy; najprv treba editor zavrieť.
            return;
        }
        // Only the history image is deleted. A copy saved in the user's folder is left in place.
        TryDelete(vm.FullPath);
        _history.Remove(vm);
        SaveHistory();
        UpdateEnabled();
    }

    private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_history.Count == 0)
        {
            return;
        }
        if (MessageBox.Show(this, F("clear_confirm", _history.Count), "Screenshot Tool",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        ClearHistory();
    }

    internal void ClearHistory()
    {
        // Items with an open editor are skipped and stay listed. ToList takes a snapshot, because
        // removing from the collection during its own enumeration would throw.
        foreach (var vm in _history.Where(h => !_editors.ContainsKey(h.FullPath)).ToList())
        {
            TryDelete(vm.FullPath);
            _history.Remove(vm);
        }
        SaveHistory();
        UpdateEnabled();
    }

    private void LstHistory_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Dvojklik priamo na tlačidlo položky spustí aj jeho akciu — neotvoríme editor aj z toho.
        if (e.OriginalSource is DependencyObject source && FindParent<Button>(source) is not null)
        {
            return;
        }
        if (lstHistory.SelectedItem is HistoryVm vm && LoadOrReport(vm) is { } img)
        {
            OpenEditor(vm, img);
        }
    }

    /// <summary>The nearest ancestor of type T in the visual tree, or null.</summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // The walk starts at the parent, so the starting element itself is never returned. It
        // stops at the root, where GetParent gives null.
        for (var parent = VisualTreeHelper.GetParent(child); parent is not null;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T match)
            {
                return match;
            }
        }
        return null;
    }

    private void LstHistory_KeyDown(object sender, KeyEventArgs e)
    {
        if (lstHistory.SelectedItem is not HistoryVm vm)
        {
            return;
        }
        // Delete follows the same rule as the delete button, so an item with an open editor stays.
        if (e.Key == Key.Delete)
        {
            DeleteItem(vm);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // If the image is missing, the key stays unhandled and the status reports the missing
            // file.
            if (LoadOrReport(vm) is { } img)
            {
                OpenEditor(vm, img);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Reuses the copy handler by wrapping the item in a temporary element's Tag, as ItemOf
            // expects.
            ItemCopy_Click(new FrameworkElement { Tag = vm }, e);
            e.Handled = true;
        }
    }

    #endregion

    #region Podpora a aktualizácie

    private void BtnDonate_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://ko-fi.com/example");

    private void LblEvneviaLink_Click(object sender, MouseButtonEventArgs e)
        => OpenUrl("https://maker.example");

    private async Task CheckForUpdateAsync()
    {
        try
        {
            // The version is taken from the response text with a pattern for "version": "…" rather
            // than a JSON parser.
            var match = Regex.Match(
                await UpdateHttp.GetStringAsync("https://screenshottool.example/version.json"),
                "\"version\"\\s*:\\s*\"([^\"]+)\"");
            // A newer version is announced only if both strings parse. For example, a remote "1.2"
            // counts as greater than "1.0.0".
            if (match.Success
                && Version.TryParse(match.Groups[1].Value.Trim(), out var remote)
                && Version.TryParse(AppVersion, out var local)
                && remote > local)
            {
                _updateVersion = remote.ToString(remote.Build < 0 ? 2 : 3);
                lblBannerMsg.Text = string.Format(T("update_msg"), _updateVersion);
                lblBannerDownload.Text = T("update_download");
                bannerPanel.Visibility = Visibility.Visible;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hides the banner for this session only. The next start checks again.
    /// </summary>
    private void BtnBannerClose_Click(object sender, RoutedEventArgs e) =>
        bannerPanel.Visibility = Visibility.Collapsed;

    private void BannerDownload_Click(object sender, MouseButtonEventArgs e) => OpenUrl(WebUrl);

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the system open the address in the default browser. Any failure
            // is ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // zlyhalý odkaz ignorujeme
        }
    }

    #endregion

    /// <summary>
    /// Unregisters the hotkey and removes the tray icon. It shuts the application down only when
    /// the current Application is App, so other hosts keep running.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_hwnd != nint.Zero)
        {
            UnregisterHotKey(_hwnd, HotkeyId);
        }
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        base.OnClosed(e);
        if (Application.Current is App)
        {
            Application.Current.Shutdown();
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Settings are saved on every close attempt, including ones that only hide the window.
        SaveSettings();
        // With the background option on and a tray icon present, a normal close only hides the
        // window. The first such hide shows a balloon once and stores that it was shown.
        if (!_exiting && _background && _tray is not null)
        {
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                SaveSettings();
                _tray.ShowBalloonTip(4000, "Screenshot Tool",
                    _hotkeyOk ? F("tray_hint", Hotkeys.Label(_hotkey)) : T("tray_open"), Forms.ToolTipIcon.Info);
            }
            return;
        }
        // Najprv sa zatvoria otvorené editory; ak niektorý zostane otvorený, okno sa nezavrie.
        foreach (var editor in _editors.Values.ToList())
        {
            editor.Close();
        }
        // An editor that refused to close (for example, on an unsaved-changes question) stays in
        // the dictionary. The close is then cancelled, the exit flag is reset so the next close
        // behaves normally again, and the main window is shown.
        if (_editors.Count > 0)
        {
            e.Cancel = true;
            _exiting = false;
            ShowMain();
        }
    }
}
