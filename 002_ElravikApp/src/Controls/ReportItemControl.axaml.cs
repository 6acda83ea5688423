using Avalonia.Controls;

namespace Elravik.App.Controls;

/// <summary>Raporlar listesinin bir satırı (ReportListItem); tıklanınca ShowDetailCommand çalışır.</summary>
public partial class ReportItemControl : UserControl
{
    public ReportItemControl()
    {
        InitializeComponent();
    }
}
