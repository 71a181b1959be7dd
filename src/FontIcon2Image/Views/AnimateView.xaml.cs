using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FontIcon2Image.ViewModels;

namespace FontIcon2Image.Views;

public partial class AnimateView : UserControl
{
    public AnimateView()
    {
        InitializeComponent();
    }

    private AnimationViewModel ViewModel => (AnimationViewModel)DataContext;

    // Positions are taken on the image, which is laid out at the canvas' own size, so they come in canvas pixels
    // however far the view is scaled. Taking the focus ends an edit in a text box, so it applies before the drag.
    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ((UIElement)sender).Focus();
        ViewModel.Press(e.GetPosition(CanvasImage));
        ((UIElement)sender).CaptureMouse();
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (((UIElement)sender).IsMouseCaptured)
        {
            ViewModel.Drag(e.GetPosition(CanvasImage));
        }
    }

    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ((UIElement)sender).ReleaseMouseCapture();
    }
}
