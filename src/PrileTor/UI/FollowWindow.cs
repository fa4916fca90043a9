/*
 * Shows a floating word card with the word, an optional bracketed phonetic, a degree pie and a
 * meaning. The meaning appears inline on the word row in "single" mode or as up to two wrapped
 * lines below in "two-line" mode. Apply reloads the font only when its name changes and restyles
 * only when the settings differ under the != operator, but it sets the text on every call. It then
 * calls RefreshMeaningLayout, which sizes the meaning block. That layout also reruns on source
 * initialisation, DPI changes and display changes, and it does nothing until Apply has run once.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using WELVORO.Windows.Models;

namespace WELVORO.Windows.UI;

internal sealed class FollowWindow : WELVORO.Windows.Native.PassiveWindow
{
    /// <summary>
    /// These are the last applied values, so unchanged styling is skipped and the layout can be
    /// recomputed without new data.
    /// </summary>
    private ClientSettings? _lastSettings;
    private string? _lastFont;
    private WordDisplay? _lastWord;
    private readonly Border _surface = new() {
        CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(1),
    };
    /// <summary>
    /// _head puts _text in a star column and the degree pie in an auto column. _text holds the
    /// word, phonetic and inline meaning in columns 0 to 2.
    /// </summary>
    private readonly Grid _head = new(), _text = new()
    {
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
    };
    private readonly TextBlock _word = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// The 300 cap here matches the 300 cap used when the header width is measured.
    /// </summary>
    private readonly TextBlock _phonetic = new()
    {
        Margin = new Thickness(8, 0, 0, 0), MaxWidth = 300, TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly TextBlock _inline = new()
    {
        Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// BlockLineHeight makes every line exactly LineHeight tall, so the MaxHeight of twice
    /// LineHeight set later fits exactly two lines.
    /// </summary>
    private readonly TextBlock _meaning = new()
    {
        Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
    };
    private readonly DegreePie _degree = new() { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
    public FollowWindow()
    {
        Title = "如影随形背单词跟随窗"; SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 80; MaxWidth = 640;
        _head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _text.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _text.Children.Add(_word); Grid.SetColumn(_phonetic, 1); _text.Children.Add(_phonetic);
        Grid.SetColumn(_inline, 2); _text.Children.Add(_inline);
        _head.Children.Add(_text); Grid.SetColumn(_degree, 1); _head.Children.Add(_degree);
        var body = new StackPanel();
        body.Children.Add(_head); body.Children.Add(_meaning);
        _surface.Child = body; Content = _surface;
        _surface.MouseLeftButtonDown += DragSurface;
        SourceInitialized += (_, _) => RefreshMeaningLayout();
        DpiChanged += (_, _) => RefreshMeaningLayout();
        DisplayConfigurationChanged += RefreshMeaningLayout;
    }

    /// <summary>
    /// The window's MaxWidth is set to the narrowest screen's working width divided by DpiScale,
    /// minus 16, capped at 640 and never below MinWidth. A 1366-wide screen at scale 1.25 gives
    /// 1076.8, which is capped to 640.
    /// </summary>
    private void RefreshMeaningLayout()
    {
        if (_lastWord is not { } word || _lastSettings is not { } settings) return;
        var screens = Screen.AllScreens;
        MaxWidth = Math.Max(MinWidth, Math.Min(640d,
            screens.Min(screen => screen.WorkingArea.Width) / DpiScale - 16));
        // This measures text as one unwrapped line in the window's font at normal weight, counting
        // trailing spaces.
        double Measure(string text, double size) => new FormattedText(text,
            CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(FontFamily, System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal),
            size, System.Windows.Media.Brushes.Black, DpiScale).WidthIncludingTrailingWhitespace;
        double header = Measure(_word.Text, settings.FontSize);
        // The phonetic adds its width, capped at 300, plus its 8-unit left margin.
        if (_phonetic.Text.Length > 0) header += Math.Min(300, Measure(_phonetic.Text, _phonetic.FontSize)) + 8;
        // When the degree pie is shown, the header width grows by FontSize plus the pie's 4-unit
        // margin.
        if (settings.EffectiveFollowDegreeVisible) header += settings.FontSize + 4;
        var meaning = Measure(WordDisplay.Compact(word.MultilineMeaning), settings.MeaningFontSize);
        // The meaning wraps at the wider of the header and the compacted meaning, and never beyond
        // MaxWidth minus 26 (12+12 padding and 1+1 border). With a header of 180 and a meaning of
        // 420.3, the width is 421 and the meaning stays on one line. A meaning of 900 is limited
        // to 614 and wraps.
        _meaning.MaxWidth = Math.Max(1, Math.Min(MaxWidth - 26, Math.Ceiling(Math.Max(header, meaning))));
        // With a LineSpacing of 1.2 and size 14, LineHeight is ceil(16.8) = 17 and the height cap
        // is 34.
        _meaning.LineHeight = Math.Ceiling(FontFamily.LineSpacing * settings.MeaningFontSize);
        _meaning.MaxHeight = _meaning.LineHeight * 2;
    }

    public void Apply(LocalState state, WordDisplay word)
    {
        var settings = state.Settings;
        if (_lastFont != state.FontFamily)
        {
            _lastFont = state.FontFamily;
            // One specific font name maps to the system message font, and any other name is built
            // directly as a FontFamily.
            FontFamily = state.FontFamily == ".AppleSystemUIFont"
                ? SystemFonts.MessageFontFamily : new System.Windows.Media.FontFamily(state.FontFamily);
        }
        if (_lastSettings != settings)
        {
            _lastSettings = settings;
            SetClickThrough(settings.FollowCursor); SetTransparencyPercent(settings.FollowWindowTransparency);
            _degree.Visibility = settings.EffectiveFollowDegreeVisible ? Visibility.Visible : Visibility.Collapsed;
            _word.FontSize = settings.FontSize;
            _word.Foreground = Presentation.Brush(settings.WordColor);
            // The phonetic is three points smaller than the word, with a floor of 8, so a word
            // size of 10 gives 8, not 7.
            _phonetic.FontSize = Math.Max(8, settings.FontSize - 3);
            _phonetic.Foreground = Presentation.PhoneticBrush(settings.PhoneticColor, settings.BackgroundColor);
            _inline.FontSize = _meaning.FontSize = settings.MeaningFontSize;
            _inline.Foreground = _meaning.Foreground = Presentation.Brush(settings.MeaningColor);
            _text.ColumnDefinitions[2].Width = settings.DisplayMode == "single"
                ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            _surface.Background = Presentation.Brush(settings.BackgroundColor);
            _surface.BorderBrush = Presentation.Brush(settings.PhoneticColor, .45);
        }
        _word.Text = WordDisplay.SingleLineText(word.Word);
        _phonetic.Text = WordDisplay.BracketedPhonetic(word.Phonetic);
        _phonetic.Visibility = _phonetic.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _inline.Text = word.Meaning; _meaning.Text = word.MultilineMeaning;
        // A display mode other than "single" or "two-line" hides both meaning elements.
        _inline.Visibility = settings.DisplayMode == "single" && word.Meaning.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        _meaning.Visibility = settings.DisplayMode == "two-line" && word.MultilineMeaning.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        _degree.Update(word.Degree, settings.FontSize, settings.DegreeColor);
        _lastWord = word;
        // The layout runs after the text is set, so the measurements use the new word.
        RefreshMeaningLayout();
    }
}
