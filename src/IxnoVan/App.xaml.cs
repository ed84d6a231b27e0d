using System.Windows;

namespace IxnoVan
{
    public partial class App : Application
    {
    }
}
