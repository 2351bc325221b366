using System.Windows;

namespace CustomerServiceAgent
{
    public partial class App : Application
    {
    }
}
