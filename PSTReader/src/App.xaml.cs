using System.Windows;

namespace PSTReader
{
    /// <summary>
    /// The application; App.xaml opens MainWindow at start.
    /// </summary>
    public partial class App : Application
    {
    }
}
