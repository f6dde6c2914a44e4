/*
 * Bindable title and step list for a card whose layout lives in its XAML. The code-behind only
 * registers the two properties and stores what the host binds, with the title defaulting to an
 * empty string and Steps to null until a source is set.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DataDownloader.Views.Controls;

/// <summary>
/// Section header title with a bulleted instructions list beneath it.
/// </summary>
public partial class InstructionsCard : UserControl
{
    public static readonly DependencyProperty InstructionTitleProperty =
        DependencyProperty.Register(
            nameof(InstructionTitle),
            typeof(string),
            typeof(InstructionsCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty StepsProperty = DependencyProperty.Register(
            nameof(Steps),
            typeof(IEnumerable),
            typeof(InstructionsCard));

    public InstructionsCard()
    {
        InitializeComponent();
    }

    public string InstructionTitle
    {
        get => (string)GetValue(InstructionTitleProperty);
        set => SetValue(InstructionTitleProperty, value);
    }

    public IEnumerable Steps
    {
        get => (IEnumerable)GetValue(StepsProperty);
        set => SetValue(StepsProperty, value);
    }
}
