/*
 * Code-behind for an update wrapper control: four styled properties hold the hosted content, the
 * update view model, an optional command and a details flag, and the markup binds to all of them.
 * The details button goes through OpenDetails, and the back button clears the flag through
 * CloseDetails.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Ixvidor.Updater.Controls;

public sealed partial class UpdateShell : UserControl
{
	public UpdateShell()
	{
		// Loading the markup attaches OpenDetails and CloseDetails to the buttons' Click events.
		AvaloniaXamlLoader.Load(this);
	}

	public Control? ApplicationContent
	{
		get => GetValue(ApplicationContentProperty);
		set => SetValue(ApplicationContentProperty, value);
	}

	public UpdateViewModel? Updating
	{
		get => GetValue(UpdatingProperty);
		set => SetValue(UpdatingProperty, value);
	}

	public ICommand? OpenUpdatesCommand
	{
		get => GetValue(OpenUpdatesCommandProperty);
		set => SetValue(OpenUpdatesCommandProperty, value);
	}

	public bool ShowDetails
	{
		get => GetValue(ShowDetailsProperty);
		set => SetValue(ShowDetailsProperty, value);
	}

	public static readonly StyledProperty<Control?> ApplicationContentProperty =
		AvaloniaProperty.Register<UpdateShell, Control?>(nameof(ApplicationContent));

	public static readonly StyledProperty<UpdateViewModel?> UpdatingProperty =
		AvaloniaProperty.Register<UpdateShell, UpdateViewModel?>(nameof(Updating));

	public static readonly StyledProperty<ICommand?> OpenUpdatesCommandProperty =
		AvaloniaProperty.Register<UpdateShell, ICommand?>(nameof(OpenUpdatesCommand));

	/// <summary>
	/// Defaults to false, so the hosted content shows until details are opened.
	/// </summary>
	public static readonly StyledProperty<bool> ShowDetailsProperty =
		AvaloniaProperty.Register<UpdateShell, bool>(nameof(ShowDetails));

	/// <summary>
	/// A set command takes the place of the built-in page: ShowDetails stays unchanged, and if
	/// CanExecute returns false the click does nothing.
	/// </summary>
	private void OpenDetails(object? sender, RoutedEventArgs args)
	{
		if (OpenUpdatesCommand is not null)
		{
			if (OpenUpdatesCommand.CanExecute(parameter: null))
			{
				OpenUpdatesCommand.Execute(parameter: null);
			}
		}
		else
		{
			ShowDetails = true;
		}
	}

	private void CloseDetails(object? sender, RoutedEventArgs args)
	{
		ShowDetails = false;
	}
}
