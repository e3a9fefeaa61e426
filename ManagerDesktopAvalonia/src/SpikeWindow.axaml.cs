using Avalonia.Controls;
using ManagerDesktop.Ava.Pages;

namespace ManagerDesktop.Ava;

/// <summary>Spike window — hosts the Tables and Menu pages in tabs
/// so they can be checked on their own.</summary>
public partial class SpikeWindow : Window
{
    public SpikeWindow()
    {
        // Loads the AXAML, so both tab pages are created with the window.
        InitializeComponent();
    }
}
