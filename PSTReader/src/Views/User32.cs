using System.Runtime.InteropServices;

namespace PSTReader.Views;

/// <summary>Native methods from User32.dll.</summary>
public class User32
{
    /// <summary>Destroys an icon and frees the memory it used.</summary>
    [DllImport("User32.dll", EntryPoint = "DestroyIcon")]
    public static extern int DestroyIcon(nint hIcon);
}
