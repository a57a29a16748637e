/*
 * Shows an open-file dialog for picking a CA certificate, with localized title and filter
 * captions, and returns the chosen path or null on cancel. When a previous path is passed, the
 * dialog starts in that file's folder and preselects the file if it still exists. A malformed or
 * inaccessible stored path is ignored, so the dialog still opens.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace DBCompare.App.Services;

public sealed class FileDialogService : IFileDialogService
{
    private readonly ILocalizationService _localizationService;

    public FileDialogService(ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        _localizationService = localizationService;
    }

    public string? SelectCaCertificateFile(string? currentFilePath = null)
    {
        var dialog = new OpenFileDialog
        {
            Title = _localizationService.GetString("FileDialog.Ca.Title"),
            Filter = CreateFilter(),
            CheckFileExists = true,
            Multiselect = false
        };

        ApplyCurrentPath(dialog, currentFilePath);

        // ShowDialog returns a nullable bool, so only an explicit true counts as a selection.
        return dialog.ShowDialog() == true
            ? dialog.FileName
            : null;
    }

    /// <summary>
    /// Each filter entry is a caption and a pattern separated by pipes. Only the captions are
    /// localized; the patterns stay fixed.
    /// </summary>
    private string CreateFilter() =>
        _localizationService.GetString("FileDialog.Ca.Filter.CertificateFiles") +
        " (*.pem;*.crt;*.cer)|*.pem;*.crt;*.cer|" +
        _localizationService.GetString("FileDialog.Ca.Filter.PemFiles") +
        " (*.pem)|*.pem|" +
        _localizationService.GetString("FileDialog.Ca.Filter.AllFiles") +
        " (*.*)|*.*";

    private static void ApplyCurrentPath(
        OpenFileDialog dialog,
        string? currentFilePath)
    {
        if (string.IsNullOrWhiteSpace(currentFilePath))
        {
            return;
        }

        try
        {
            var fullPath = Path.GetFullPath(currentFilePath);
            var directoryPath = Path.GetDirectoryName(fullPath);

            // Folder and file are checked separately, so a deleted file still opens the dialog in
            // its former folder.
            if (!string.IsNullOrWhiteSpace(directoryPath) && Directory.Exists(directoryPath))
            {
                dialog.InitialDirectory = directoryPath;
            }

            if (File.Exists(fullPath))
            {
                // Only the bare file name is set, because the folder already comes from
                // InitialDirectory.
                dialog.FileName = Path.GetFileName(fullPath);
            }
        }
        catch (Exception)
        {
            // Ein ungültiger gespeicherter Pfad soll den Dialog nicht blockieren.
        }
    }
}
