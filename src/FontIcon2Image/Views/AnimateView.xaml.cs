using System.Windows.Controls;

namespace FontIcon2Image.Views;

public partial class AnimateView : UserControl
{
    public AnimateView()
    {
        InitializeComponent();
    }
}
