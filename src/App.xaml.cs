using System.Windows;

namespace kaspi_listener_app
{
    public partial class App : Application
    {
    }
}
