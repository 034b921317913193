/*
 * Main window code-behind; its data context is set by application startup.
 */
using System.Windows;

namespace LordaVan.Win;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
