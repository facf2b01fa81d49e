using System.Windows;
using System.Windows.Threading;

namespace DsCamUpdater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
