using System.Runtime.CompilerServices;

namespace ZUGFeRDig.Tests;

/// <summary>The test data files and a temporary folder per test class.</summary>
internal static class TestFiles
{
    /// <summary>
    /// The app keeps its files (logo, licence, previews) in LocalApplicationData: point that at a temporary
    /// folder so that tests write only there and find no licence of this machine.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempFolder());

    /// <summary>
    /// The data files are expected in a Data folder next to the test assembly.
    /// </summary>
    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    public static byte[] Bytes(string name) => File.ReadAllBytes(Data(name));

    public static string NewTempFolder()
    {
        // A new GUID per call, so no two callers share a folder.
        var folder = Path.Combine(Path.GetTempPath(), "zugferdig-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
