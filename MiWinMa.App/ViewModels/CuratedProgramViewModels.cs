/*
 * Two observable view models for picking and showing WinGet packages. CuratedProgramItem is an
 * entry in a fixed catalog that the user can tick for installation, and ApplyInstalledState locks
 * it once a matching installed package is reported. SoftwareUpdateRowViewModel wraps one
 * SoftwareUpdateInfo as a table row, and only rows with an available update can be selected. Both
 * coerce the value in their IsSelected setter, so setting true is stored as false when the guard
 * fails. SetProperty raises change notification only when the stored value actually changes.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using MiWinMa.Software;

namespace MiWinMa.App.ViewModels;

/// <summary>
/// Represents a curated WinGet package that can be selected for installation.
/// </summary>
public sealed class CuratedProgramItem : ObservableObject
{
    public CuratedProgramItem(string category, string name, string id, string description)
    {
        Category = category;
        Name = name;
        Id = id;
        Description = description;
    }

    public string Category { get; }
    public string Name { get; }
    public string Id { get; }
    public string Description { get; }

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        // A disallowed selection is stored as false: with CanSelectForInstall false, setting true
        // leaves the field false.
        set => SetProperty(ref _isSelected, CanSelectForInstall && value);
    }

    /// <summary>
    /// Starts true so items can be ticked before any installed-state check has run.
    /// </summary>
    private bool _canSelectForInstall = true;

    public bool CanSelectForInstall
    {
        get => _canSelectForInstall;
        // The setter is private, so only ApplyInstalledState changes whether an item may be
        // selected.
        private set => SetProperty(ref _canSelectForInstall, value);
    }

    /// <summary>
    /// Shown until ApplyInstalledState is called for this item.
    /// </summary>
    private string _installedStatusText = "Nicht geprüft";

    public string InstalledStatusText
    {
        get => _installedStatusText;
        private set => SetProperty(ref _installedStatusText, value);
    }

    /// <summary>
    /// Null means no installed package was matched, which makes the item selectable again.
    /// Otherwise the item is locked, and the status text describes the installed version.
    /// </summary>
    public void ApplyInstalledState(SoftwareUpdateInfo? installed)
    {
        if (installed is null)
        {
            // The null branch leaves IsSelected as it is. An item that was locked earlier stays
            // unticked until the user ticks it again.
            CanSelectForInstall = true;
            InstalledStatusText = "Nicht über WinGet erkannt";
            return;
        }

        // Cleared before locking, because setting CanSelectForInstall to false does not reset an
        // existing selection. A ticked item would otherwise stay selected while it can no longer
        // be changed.
        IsSelected = false;
        CanSelectForInstall = false;
        // With InstalledVersion "1.2", AvailableVersion "1.3" and UpdateAvailable true, the text
        // is "Installiert 1.2 · Update 1.3 verfügbar". Without an update it ends in "aktuell".
        InstalledStatusText = installed.UpdateAvailable
            ? $"Installiert {installed.InstalledVersion} · Update {installed.AvailableVersion} verfügbar"
            : $"Installiert {installed.InstalledVersion} · aktuell";
    }

    /// <summary>
    /// A static initializer builds these instances once, so their selection and status state is
    /// shared by every consumer of AllItems. Entries are listed grouped by Category, and Id holds
    /// the WinGet package identifier.
    /// </summary>
    public static IReadOnlyList<CuratedProgramItem> AllItems { get; } =
    [
        new("Browser", "Mozilla Firefox", "Mozilla.Firefox", "Freier Webbrowser"),
        new("Browser", "Google Chrome", "Google.Chrome", "Google Webbrowser"),
        new("Browser", "Brave Browser", "Brave.Brave", "Chromium-Browser mit Datenschutzfunktionen"),
        new("Browser", "Opera", "Opera.Opera", "Opera Webbrowser"),
        new("Browser", "Vivaldi", "Vivaldi.Vivaldi", "Anpassbarer Chromium-Browser"),
        new("Multimedia", "VLC media player", "VideoLAN.VLC", "Video- und Audioplayer"),
        new("Multimedia", "OBS Studio", "OBSProject.OBSStudio", "Aufnahme und Streaming"),
        new("Multimedia", "Audacity", "Audacity.Audacity", "Audioaufnahme und -bearbeitung"),
        new("Multimedia", "HandBrake", "HandBrake.HandBrake", "Videokonverter"),
        new("Multimedia", "Shotcut", "Meltytech.Shotcut", "Freier Videoeditor"),
        new("Multimedia", "Kdenlive", "KDE.Kdenlive", "Freier nichtlinearer Videoeditor"),
        new("Multimedia", "MediaInfo", "MediaArea.MediaInfo.GUI", "Technische Informationen zu Audio- und Videodateien"),
        new("Office & PDF", "LibreOffice", "TheDocumentFoundation.LibreOffice", "Freie Office-Suite"),
        new("Office & PDF", "SumatraPDF", "SumatraPDF.SumatraPDF", "Schlanker PDF- und E-Book-Reader"),
        new("Packen", "7-Zip", "7zip.7zip", "Dateiarchivierer"),
        new("Packen", "WinRAR", "RARLab.WinRAR", "Dateiarchivierer"),
        new("Packen", "PeaZip", "Giorgiotani.Peazip", "Freier Dateiarchivierer"),
        new("Tools", "Microsoft PowerToys", "Microsoft.PowerToys", "Windows-Werkzeugsammlung"),
        new("Tools", "Everything", "voidtools.Everything", "Sehr schnelle Dateisuche"),
        new("Tools", "Notepad++", "Notepad++.Notepad++", "Text- und Quellcodeeditor"),
        new("Tools", "WinSCP", "WinSCP.WinSCP", "SFTP-, SCP- und FTP-Client"),
        new("Tools", "PuTTY", "PuTTY.PuTTY", "SSH- und Terminal-Client"),
        new("Tools", "ShareX", "ShareX.ShareX", "Screenshots, Bildschirmaufnahme und Dateifreigabe"),
        new("System & Diagnose", "Rufus", "Rufus.Rufus", "Bootfähige USB-Sticks erstellen"),
        new("System & Diagnose", "CrystalDiskInfo", "CrystalDewWorld.CrystalDiskInfo", "SMART- und Laufwerksdiagnose für HDD/SSD/NVMe"),
        new("System & Diagnose", "WinDirStat", "WinDirStat.WinDirStat", "Speicherplatzanalyse mit Verzeichnisbaum und Treemap"),
        new("Kommunikation", "Mozilla Thunderbird", "Mozilla.Thunderbird", "E-Mail-Client"),
        new("Kommunikation", "Discord", "Discord.Discord", "Chat, Sprache und Communities"),
        new("Kommunikation", "RustDesk", "RustDesk.RustDesk", "Freie Remote-Desktop-Software"),
        new("Sicherheit", "KeePassXC", "KeePassXCTeam.KeePassXC", "Freier lokaler Passwortmanager"),
        new("Internet & Netzwerk", "qBittorrent", "qBittorrent.qBittorrent", "Freier BitTorrent-Client"),
        new("Grafik & 3D", "Inkscape", "Inkscape.Inkscape", "Vektorgrafikeditor"),
        new("Grafik & 3D", "GIMP", "GIMP.GIMP", "Freie Bildbearbeitung"),
        new("Grafik & 3D", "Krita", "KDE.Krita", "Freies Mal- und Illustrationsprogramm"),
        new("Grafik & 3D", "digiKam", "KDE.digikam", "Freie Fotoverwaltung"),
        new("Grafik & 3D", "Blender", "BlenderFoundation.Blender", "3D-Modellierung und Rendering"),
        new("Entwicklung", "Git", "Git.Git", "Versionsverwaltung"),
        new("Entwicklung", "Visual Studio Code", "Microsoft.VisualStudioCode", "Quellcodeeditor"),
        new("Spiele", "Steam", "Valve.Steam", "Spieleplattform")
    ];
}

/// <summary>
/// Anzeige-View-Model für eine Zeile der Update-Tabelle.
/// </summary>
public sealed class SoftwareUpdateRowViewModel : ObservableObject
{
    public SoftwareUpdateRowViewModel(SoftwareUpdateInfo source)
    {
        Source = source;
    }

    /// <summary>
    /// Kept so callers can reach the full record behind the row. The other properties only read
    /// from it and are computed on each access.
    /// </summary>
    public SoftwareUpdateInfo Source { get; }

    public string Name => Source.Name;
    public string Id => Source.Id;
    public string InstalledVersion => Source.InstalledVersion;
    /// <summary>
    /// Shows "-" instead of a version when no update is available, so the column is not filled with
    /// the installed version.
    /// </summary>
    public string AvailableVersion => Source.UpdateAvailable ? Source.AvailableVersion : "-";
    public string PackageSource => Source.DisplaySource;
    public bool IsUpdateAvailable => Source.UpdateAvailable;
    public string StatusText => Source.StatusText;

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        // Rows without an available update cannot be selected, because true is stored as false
        // when Source.UpdateAvailable is false.
        set => SetProperty(ref _isSelected, Source.UpdateAvailable && value);
    }
}
