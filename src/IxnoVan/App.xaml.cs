using System.Windows;

// log4net reads its settings from the log4net section of the exe's config file.
[assembly: log4net.Config.XmlConfigurator]

namespace IxnoVan
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
