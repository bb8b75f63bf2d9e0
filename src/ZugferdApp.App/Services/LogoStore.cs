/*
 * Copies a user-chosen PNG or JPEG into the assets folder as "logo" plus the lower-cased
 * extension, so that only one logo file is kept there. Import checks the extension, makes sure the
 * folders exist, copies the file with overwrite, and only then deletes any logo file stored under
 * one of the other allowed extensions.
 */
using System.IO;
using System.Linq;
using ZugferdApp.Data;

namespace ZugferdApp.App.Services;

public sealed class LogoStore
{
    public const string FileFilter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";

    /// <summary>
    /// Lower-case on purpose; Import lower-cases the extension before checking it.
    /// </summary>
    private static readonly string[] Allowed = [".png", ".jpg", ".jpeg"];

    /// <summary>Stores one logo in AppPaths.AssetsFolder and removes the alternative JPEG/PNG file, if present.</summary>
    public string Import(string sourcePath)
    {
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!Allowed.Contains(extension))
        {
            throw new NotSupportedException($"{extension} is not a supported logo format. Use PNG or JPG.");
        }

        AppPaths.EnsureCreated();
        string target = Target(extension);
        // If the chosen file is already the stored logo, copying it onto itself is skipped, and so
        // is the cleanup of other logo files.
        if (string.Equals(Path.GetFullPath(sourcePath), target, StringComparison.OrdinalIgnoreCase))
        {
            return target;
        }

        File.Copy(sourcePath, target, overwrite: true);
        // Old logo files are deleted only after the copy succeeds, so a failed copy leaves the
        // previous logo in place.
        foreach (string stale in Allowed.Select(Target).Where(path => path != target && File.Exists(path)))
        {
            File.Delete(stale);
        }

        return target;
    }

    private static string Target(string extension)
        => Path.Combine(AppPaths.AssetsFolder, "logo" + extension);
}
