using System.Windows;

namespace BelneVik.App;

/// <summary>Главное окно; всё его содержимое привязано к MainViewModel (DataContext).</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
