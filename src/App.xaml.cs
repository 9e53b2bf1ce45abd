using System.Windows;

namespace Fifa08Launcher;

public partial class App : Application
{
}
