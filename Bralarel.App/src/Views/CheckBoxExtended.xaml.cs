/*
 * A tappable checkbox view whose adjusted font size grows while its bound model is checked. Model
 * is a bindable property; when it is replaced, the view unsubscribes from the old model's
 * PropertyChanged, subscribes to the new one and recomputes AdjustedFontSize. Tapping flips the
 * model's IsChecked and raises CheckedChanged, and an IsChecked notification from the model
 * triggers the font recalculation.
 */
using Bralarel.Client;
using Microsoft.Maui.Controls;
using System;
using System.ComponentModel;

namespace Bralarel.App.Views;

internal partial class CheckBoxExtended : ContentView
{
	public event EventHandler<CheckedChangedExtendedEventArgs>? CheckedChanged;

	#region Model

	public CheckBoxExtendedModel? Model
	{
		get => (CheckBoxExtendedModel?)GetValue(ModelProperty);
		set
		{
			SetValue(ModelProperty, value);
		}
	}

	public static readonly BindableProperty ModelProperty = BindableProperty.Create(
		nameof(Model),
		typeof(CheckBoxExtendedModel),
		typeof(CheckBoxExtended),
		default(CheckBoxExtendedModel?)
		);
	#endregion

	#region FontSize
	private static readonly FontSizeConverter _fontSizeConverter = new FontSizeConverter();
	/// <summary>
	/// The converter turns the named size "Default" into a number, which seeds _fontSize before
	/// FontSize is ever set.
	/// </summary>
	private static readonly double _defaultFontSize = (double)_fontSizeConverter.ConvertFrom("Default");
	private double _fontSize = _defaultFontSize;
	public double FontSize
	{
		get => _fontSize;
		set
		{
			_fontSize = value;
			OnPropertyChanged(nameof(FontSize));
			// Without a model there is no IsChecked to read, and AdjustFont's null-forgiving
			// access would throw.
			if (Model != null) AdjustFont();
		}
	}
	#endregion

	#region AdjustedFontSize
	/// <summary>
	/// Its setter raises no notification; AdjustFont raises it after assigning.
	/// </summary>
	public double AdjustedFontSize { get; set; }
	#endregion

	#region ctor

	public CheckBoxExtended()
	{
		InitializeComponent();
		this.PropertyChanged += CheckBoxExtended_PropertyChanged;
		// The model being replaced no longer reaches this view.
		this.PropertyChanging += (_, e) =>
		{
			if (e.PropertyName == nameof(Model) && Model != null) Model.PropertyChanged -= Model_PropertyChanged;
		};
	}

	private void CheckBoxExtended_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(Model) && Model != null)
		{
			// Each new Model gets this handler added; the previous model's was removed on change.
			// A null Model leaves AdjustedFontSize as it was.
			Model.PropertyChanged += Model_PropertyChanged;
			AdjustFont();
		}		
	}

	private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(CheckBoxExtendedModel.IsChecked))
		{
			AdjustFont();
		}
	}

	#endregion

	#region Events

	private void Tapped(object? sender, TappedEventArgs e)
	{
		// Requires a Model; a tap with none throws here.
		Model!.IsChecked = !Model.IsChecked;
		CheckedChanged?.Invoke(this, new CheckedChangedExtendedEventArgs(Model));
	}

	#endregion

	#region Methods

	private void AdjustFont()
	{
		// A checked box adds 5 to the base size, so a base of 14 gives 19, while unchecked stays
		// 14.
		double additional = Model!.IsChecked ? 5 : 0;
		AdjustedFontSize = additional + _fontSize;
		OnPropertyChanged(nameof(AdjustedFontSize));
	}
	#endregion
}
