using System.Windows;

namespace AppUpdate
{
    public partial class App : Application
    {
    }
}
