namespace PSTReader.Tests;

/// <summary>
/// A test class whose tests delete the files they make: xunit makes an instance for each test and disposes of it
/// when the test is done.
/// </summary>
public abstract class TempFileTests : IDisposable
{
    private readonly List<string> tempFiles = new();

    /// <summary>Remembers a file to delete after the test; returns its path.</summary>
    protected string DeleteAfterTest(string path)
    {
        tempFiles.Add(path);
        return path;
    }

    protected string WriteTempPst(PstSpec spec)
    {
        return DeleteAfterTest(PstWriter.WriteTemp(spec));
    }

    public void Dispose()
    {
        foreach (var path in tempFiles)
        {
            File.Delete(path);
        }
    }
}
