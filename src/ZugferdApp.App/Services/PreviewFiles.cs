/*
 * Writes a PDF preview to the preview folder under a unique name, first deleting the earlier
 * preview PDFs in that folder.
 */
using System.IO;
using System.Linq;
using ZugferdApp.Data;

namespace ZugferdApp.App.Services;

public static class PreviewFiles
{
    public static string Write(byte[] pdf, string name)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        Directory.CreateDirectory(AppPaths.PreviewFolder);
        // Files that cannot be deleted, for example because a viewer still has them open, are
        // skipped and not reported.
        Clean();
        // The GUID in "N" format adds 32 hex digits, so two previews with the same name never
        // overwrite each other.
        string path = Path.Combine(AppPaths.PreviewFolder, $"{Safe(name)}-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, pdf);
        return path;
    }

    private static void Clean()
    {
        foreach (string stale in Directory.EnumerateFiles(AppPaths.PreviewFolder, "*.pdf"))
        {
            try
            {
                File.Delete(stale);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static string Safe(string name)
    {
        string safe = new([.. name.Where(c => !Path.GetInvalidFileNameChars().Contains(c))]);
        // Invalid file-name characters are removed; if nothing printable is left, "invoice" is
        // used.
        return string.IsNullOrWhiteSpace(safe) ? "invoice" : safe.Trim();
    }
}
