// Stand-in for the XAML compiler's output for WelveLioWin/src/App.xaml. On Windows the XAML
// compiler generates App.InitializeComponent; it does not run on Linux, so the app's project
// compiles this file instead, only when not building on Windows (compile-only: the app cannot run here).
namespace WelveLio.Win;

public partial class App
{
    private void InitializeComponent() { }
}
