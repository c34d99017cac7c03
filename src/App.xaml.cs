using System.Windows;

namespace Passwords
{
    public partial class App : Application
    {
    }
}
