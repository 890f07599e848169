using System.Windows;

namespace LightVoice;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Starts the program without showing the window.</summary>
    public void StartHidden() => Hide();

    /// <summary>Shows the window again, restored from minimized and in front.</summary>
    public void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
