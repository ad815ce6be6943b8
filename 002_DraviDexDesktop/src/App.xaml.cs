/*
 * The program's entry point. OnStartup takes the single-instance guard, restores the UI language,
 * and hands the rest of the start to DesktopComposition, which builds the services and view models
 * from the settings; App only opens and closes the windows.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class App : Application
    {
        public UiLocalizationService Localization { get; private set; }
    }
}
