/*
 * Holds the bindable view models for category tree nodes and test list rows; only fields marked
 * ObservableProperty raise change notifications, so set the other properties before binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Elravik.App.ViewModels;

/// <summary>
/// View model for a category node in the category tree.
/// </summary>
public partial class CategoryNode : ObservableObject
{
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int QuestionCount { get; set; }
    /// <summary>
    /// Nodes nest recursively here to form the tree; adding or removing children updates bound
    /// views, but replacing the whole collection does not.
    /// </summary>
    public ObservableCollection<CategoryNode> Children { get; set; } = [];

    /// <summary>
    /// The toolkit generates a public IsExpanded property that raises PropertyChanged on change.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// View model for a test list item with solved status.
/// </summary>
public partial class TestListItem : ObservableObject
{
    public int TestId { get; set; }
    public string TestName { get; set; } = string.Empty;
    public IReadOnlyList<int> CategoryIds { get; set; } = [];
    public string CategoryNames { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string GradeLevel { get; set; } = string.Empty;
    public int QuestionCount { get; set; }
    public IReadOnlyList<string> CategoryNameParts { get; set; } = [];

    /// <summary>
    /// IsSolved is the only value here that can refresh a bound row after creation.
    /// </summary>
    [ObservableProperty]
    private bool _isSolved;
}
