/*
 * Derives every file and folder location from one data folder under the user's local application
 * data. EnsureCreated makes only the data and assets folders. CreateDirectory does nothing when a
 * folder already exists.
 */
namespace ZugferdApp.Data;

/// <summary>Where the app keeps its files: LocalApplicationData/ZUGFeRDig, as the licence does.</summary>
public static class AppPaths
{
    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZUGFeRDig");

    public static string DatabaseFile => Path.Combine(DataFolder, "zugferdig.db");

    public static string AssetsFolder => Path.Combine(DataFolder, "Assets");

    public static string PreviewFolder => Path.Combine(DataFolder, "Preview");

    public static string WebViewFolder => Path.Combine(DataFolder, "WebView2");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(AssetsFolder);
    }
}
