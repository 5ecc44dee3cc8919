using System.Windows;

namespace ValriFen
{
    public partial class App : Application
    {
    }
}
