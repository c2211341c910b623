using System.IO;
using Xunit;

namespace LorlaRa.Tests;

/// <summary>Points BRIRENIX_DATA_FOLDER at a new temporary folder for one test, and removes it after.</summary>
sealed class DataFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("lorlara-").FullName;

    public DataFolder() => Environment.SetEnvironmentVariable("BRIRENIX_DATA_FOLDER", Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRIRENIX_DATA_FOLDER", null);
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>Tests that change the data folder run one at a time.</summary>
[CollectionDefinition("Data folder")]
public class DataFolderCollection;
