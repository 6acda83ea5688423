using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Elravik.App.ViewModels;
using Elravik.Shared.Models;

namespace Elravik.App.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Row clicks reach OpenReportCommand through bindings in the markup, not here.
    /// </summary>
    public ReportsView()
    {
        // Loads the markup from ReportsView.axaml; without it the control stays empty.
        InitializeComponent();
    }
}
