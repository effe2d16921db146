using System.Windows;

namespace DRAVALIX;

public partial class App : Application
{
}
