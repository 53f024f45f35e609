using System.Windows;

namespace Mpc.Windows;

public partial class App : Application { }
