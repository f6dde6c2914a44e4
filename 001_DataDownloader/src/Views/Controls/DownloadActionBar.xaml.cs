/*
 * A control bar exposing a bindable command, button caption and description for its markup; it
 * stores these values and has no other logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataDownloader.Views.Controls;

public partial class DownloadActionBar : UserControl
{
    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
        nameof(Command), typeof(ICommand), typeof(DownloadActionBar), new PropertyMetadata(null));

    /// <summary>
    /// The caption is "Get Data" unless a value is set or bound.
    /// </summary>
    public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register(
        nameof(ButtonText), typeof(string), typeof(DownloadActionBar), new PropertyMetadata("Get Data"));

    /// <summary>
    /// Empty by default, so an unbound description shows nothing rather than null.
    /// </summary>
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description), typeof(string), typeof(DownloadActionBar), new PropertyMetadata(string.Empty));

    public DownloadActionBar()
    {
        InitializeComponent();
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public string ButtonText
    {
        get => (string)GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
}
