// SKELETON: replaced by the product key work.
using System.Windows;

namespace FontIcon2Image.Views;

public class UnlockWindow : Window
{
    public UnlockWindow(Window owner) { Owner = owner; }
}
