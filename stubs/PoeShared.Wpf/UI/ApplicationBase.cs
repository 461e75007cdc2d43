// Stand-in for the maker's PoeShared library (not served by any registry): the WPF application
// base that App.xaml names. It creates the Unity container that the application registers into
// and hands to its bootstrapper, and the application's logger, whose log4net output it writes to
// logs/app.log under the per-user data folder (%AppData%\<the application's root namespace>).
using System;
using System.IO;
using System.Windows;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using Unity;

namespace PoeShared.UI;

public abstract class ApplicationBase : Application
{
    protected ApplicationBase()
    {
        var appName = GetType().Namespace.Split('.')[0];
        var appender = new RollingFileAppender
        {
            File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName, "logs", "app.log"),
            Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception"),
            MaxSizeRollBackups = 5
        };
        appender.ActivateOptions();
        BasicConfigurator.Configure(LogManager.GetRepository(GetType().Assembly), appender);
        Log = GetType().PrepareLogger();
        Container = new UnityContainer();
    }

    public IUnityContainer Container { get; }

    protected IFluentLog Log { get; }
}
