/*
 * Binds a user control to a view model that loads ports and attaches on each load, detaches on
 * unload, and runs login when Enter is pressed in SifreBox.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class SettingsView : UserControl
{
    private readonly SettingsViewModel _vm;

    public SettingsView() : this(App.GetService<SettingsViewModel>()) { }

    public SettingsView(SettingsViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = vm;

        // Attaching on Loaded is paired with detaching on Unloaded, so each load cycle is
        // balanced.
        Loaded += (_, _) =>
        {
            vm.LoadPorts();
            vm.AttachKumanda();
        };

        Unloaded += (_, _) =>
        {
            vm.DetachKumanda();
        };

        var sifreBox = this.FindControl<TextBox>("SifreBox");
        if (sifreBox is not null)
        {
            sifreBox.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                // Enter is consumed even when login cannot execute, so it stops propagating.
                e.Handled = true;
                if (_vm.LoginCommand.CanExecute(null))
                    await _vm.LoginCommand.ExecuteAsync(null);
            };
        }
    }
}
