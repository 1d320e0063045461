namespace PSTReader.Tools;
#if DEBUG
internal class Debug
{
    public Debug()
    {
    }
}
#endif
