using System.Windows;

namespace EvvoDex;

public partial class App : Application
{
}
