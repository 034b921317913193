/*
 * Overlay window that opens at the view model's stored position and can be dragged by its display
 * panel, reporting each new position through PositionChanged.
 */
using System.Windows;
using System.Windows.Input;
using LordaVan.Win.ViewModels;

namespace LordaVan.Win.Views;

public partial class OverlayWindow : Window
{
    private readonly OverlayViewModel viewModel;

    public OverlayWindow(OverlayViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        this.viewModel = viewModel;
        Left = viewModel.Left;
        Top = viewModel.Top;
    }

    public event EventHandler<(double Left, double Top)>? PositionChanged;

    public void ApplyStoredPosition()
    {
        Left = viewModel.Left;
        Top = viewModel.Top;
    }

    private void DisplayPanel_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove returns when the mouse button is released, so the Left and Top read afterwards
        // are the final position.
        DragMove();
        viewModel.Left = Left;
        viewModel.Top = Top;
        PositionChanged?.Invoke(this, (Left, Top));
    }
}
