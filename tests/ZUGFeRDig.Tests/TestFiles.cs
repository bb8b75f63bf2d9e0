namespace ZUGFeRDig.Tests;

/// <summary>The test data files and a temporary folder per test class.</summary>
internal static class TestFiles
{
    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    public static byte[] Bytes(string name) => File.ReadAllBytes(Data(name));

    public static string NewTempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zugferdig-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
