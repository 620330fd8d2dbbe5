/*
 * Loads the markup and, each time the channel drop-down opens, runs the view model's
 * channel-loading command if that command can execute.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Updater.Controls;

public sealed partial class UpdateView : UserControl
{
    public UpdateView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnChannelListOpened(object? sender, EventArgs _)
    {
        // Nothing is loaded when the DataContext is not an UpdateViewModel.
        if (DataContext is UpdateViewModel viewModel && viewModel.LoadChannelsCommand.CanExecute(null))
            viewModel.LoadChannelsCommand.Execute(null);
    }
}
