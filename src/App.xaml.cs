using System.Windows;

namespace SolviFen;

public partial class App : Application
{
}
