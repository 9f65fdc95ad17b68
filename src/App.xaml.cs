using System.Windows;

namespace ZalnoTo.UI;

public partial class App : Application
{
}
