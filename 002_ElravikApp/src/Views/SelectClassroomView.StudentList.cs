/*
 * Supplies the student list's layout: a shared template gives each list a new, horizontally
 * centered WrapPanel, and each card is built from StudentCardTemplate and cast to Control.
 */
namespace Elravik.App.Views;

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Elravik.App.ViewModels;

public partial class SelectClassroomView : UserControl
{
    /// <summary>
    /// Build runs this lambda on every call, so each list gets its own WrapPanel instead of sharing
    /// one panel instance.
    /// </summary>
    private static readonly FuncTemplate<Panel?> StudentsPanelTemplate = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
    });

    /// <summary>InitializeComponent'in öğrenci listesi için kullandığı panel.</summary>
    private Panel? BuildStudentsPanel() => StudentsPanelTemplate.Build();

    /// <summary>Öğrenci kartı; DataContext'i ItemsControl'ün verdiği StudentCard'dır.</summary>
    private Control? BuildStudentCard(StudentCard card, INameScope scope) => (Control)StudentCardTemplate.Build();
}
