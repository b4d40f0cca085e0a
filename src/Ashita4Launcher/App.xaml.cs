using System.Windows;

namespace Ashita4Launcher
{
    public partial class App : Application
    {
    }
}
