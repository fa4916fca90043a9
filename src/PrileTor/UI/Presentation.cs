/*
 * Builds the WPF pieces for this UI: a dismissible notice card, two styles of text or icon button,
 * vector icons and contrast-checked brushes. Icon factories parse path geometry through
 * ControlIcon, which calls BindIconColor so each icon is painted with the Foreground of the
 * nearest enclosing Control. NavigationButton puts such an icon inside the Presentation
 * ActionButton. PhoneticBrush and ControlForeground both parse colour strings, compare sRGB
 * relative luminance as a contrast ratio, and fall back to pure white or black when the preferred
 * colour is too faint.
 */
using WELVORO.Windows.Runtime;
using WELVORO.Windows.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace WELVORO.Windows.UI;
/// <summary>
/// Starts collapsed and stays hidden until SetMessage gets visible text. The close button clears
/// the message first, which collapses the card, and then raises Dismissed. Its polite live setting
/// lets screen readers announce a new message without interrupting current speech.
/// </summary>
internal sealed class NoticeCard:Border{internal event Action? Dismissed;internal static readonly Brush Ink=new SolidColorBrush(Color.FromRgb(27,70,65));internal static readonly Brush Accent=new SolidColorBrush(Color.FromRgb(36,107,96));private readonly TextBlock _message=new(){FontSize=14,TextWrapping=TextWrapping.Wrap,Foreground=Ink,LineHeight=22,VerticalAlignment=VerticalAlignment.Center};internal NoticeCard(){Background=new SolidColorBrush(Color.FromRgb(242,248,246));BorderBrush=Accent;BorderThickness=new(1,4,1,1);CornerRadius=new(4);Padding=new(18,14,12,14);Margin=new(16,8,16,12);Visibility=Visibility.Collapsed;var wrap=new Grid();wrap.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});wrap.ColumnDefinitions.Add(new(){Width=GridLength.Auto});wrap.Children.Add(_message);var close=ActionButton("关闭",false);close.Margin=new(16,0,0,0);close.Click+=(_,_)=>{SetMessage("");Dismissed?.Invoke();};Grid.SetColumn(close,1);wrap.Children.Add(close);Child=wrap;AutomationProperties.SetLiveSetting(_message,AutomationLiveSetting.Polite);}
/// <summary>
/// An empty, null or whitespace-only message collapses the card, so SetMessage("") is the way to
/// hide it.
/// </summary>
internal void SetMessage(string message){_message.Text=message;Visibility=string.IsNullOrWhiteSpace(message)?Visibility.Collapsed:Visibility.Visible;}
internal string Message=>_message.Text;
internal static Button ActionButton(string text,bool primary)
{
 // A primary button gets white text on Accent; a secondary one gets Ink on white. The template
 // below draws whatever Background and Foreground are set here.
 var button=new Button{Content=text,MinHeight=36,MinWidth=76,Padding=new(16,7,16,7),FontSize=14,Background=primary?Accent:Brushes.White,Foreground=primary?Brushes.White:Ink,BorderBrush=new SolidColorBrush(Color.FromRgb(210,227,221)),BorderThickness=new(1),Cursor=System.Windows.Input.Cursors.Hand};
 // The Button's default chrome is replaced with a rounded Border. Template bindings keep the
 // Background, BorderBrush, BorderThickness and Padding set on the button in effect.
 var factory=new FrameworkElementFactory(typeof(Border));
 factory.SetValue(Border.CornerRadiusProperty,new CornerRadius(4));
 factory.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty));
 factory.SetValue(Border.BorderBrushProperty,new TemplateBindingExtension(Control.BorderBrushProperty));
 factory.SetValue(Border.BorderThicknessProperty,new TemplateBindingExtension(Control.BorderThicknessProperty));
 factory.SetValue(Border.PaddingProperty,new TemplateBindingExtension(Control.PaddingProperty));
 var content=new FrameworkElementFactory(typeof(ContentPresenter));
 content.SetValue(HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Center);
 content.SetValue(VerticalAlignmentProperty,System.Windows.VerticalAlignment.Center);
 factory.AppendChild(content);
 var template=new ControlTemplate(typeof(Button)){VisualTree=factory};
 // The default template's hover and disabled visuals are gone, so opacity carries both states:
 // 0.86 under the mouse and 0.45 when disabled.
 var hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};hover.Setters.Add(new Setter(UIElement.OpacityProperty,0.86));template.Triggers.Add(hover);
 var disabled=new Trigger{Property=UIElement.IsEnabledProperty,Value=false};disabled.Setters.Add(new Setter(UIElement.OpacityProperty,0.45));template.Triggers.Add(disabled);
 button.Template=template;
 return button;
}}
internal static class Presentation
{
 /// <summary>
 /// A frozen brush cannot be changed afterwards, so set opacity before Freeze. Colour strings that
 /// ColorConverter cannot parse throw here.
 /// </summary>
 public static SolidColorBrush Brush(string hex,double opacity=1){var brush=new SolidColorBrush((Color)global::System.Windows.Media.ColorConverter.ConvertFromString(hex));brush.Opacity=opacity;brush.Freeze();return brush;}
 public static Brush PhoneticBrush(string color,string background)
 {
  var text=(Color)global::System.Windows.Media.ColorConverter.ConvertFromString(color);
  var surface=(Color)global::System.Windows.Media.ColorConverter.ConvertFromString(background);
  // Mixes 72% text with 28% surface. For example, black on white gives 0*.72+255*.28=71.4,
  // truncated to 71 per channel.
  var preferred=Color.FromRgb((byte)(text.R*.72+surface.R*.28),(byte)(text.G*.72+surface.G*.28),(byte)(text.B*.72+surface.B*.28));
  double Channel(byte value)=>value/255.0 is var c&&c<=.04045?c/12.92:Math.Pow((c+.055)/1.055,2.4);
  double Luminance(Color c)=>.2126*Channel(c.R)+.7152*Channel(c.G)+.0722*Channel(c.B);
  var preferredLuminance=Luminance(preferred);var surfaceLuminance=Luminance(surface);
  // The blend is used only to test readability, at a minimum ratio of 3. The brush returned is the
  // original colour at 0.72 opacity. For example, blended 71 has a luminance of about 0.063, so
  // against white (1.0) the ratio is 1.05/0.113 ≈ 9.3, which passes.
  if((Math.Max(preferredLuminance,surfaceLuminance)+.05)/(Math.Min(preferredLuminance,surfaceLuminance)+.05)>=3) return Brush(color,.72);
  // White has a luminance of 1 and black 0, so these are the two candidate ratios. The stronger
  // one wins, and a tie picks white.
  var white=(1.05)/(surfaceLuminance+.05);var black=(surfaceLuminance+.05)/.05;
  return white>=black?Brushes.White:Brushes.Black;
 }
 /// <summary>
 /// Previous draws a bar on the left with a triangle pointing left; next mirrors it.
 /// </summary>
 public static Button NavigationButton(bool previous,string help,Action action)=>ActionButton(ControlIcon(previous?"M 1,1 L 3,1 3,11 1,11 Z M 11,1 L 4,6 11,11 Z":"M 9,1 L 11,1 11,11 9,11 Z M 1,1 L 8,6 1,11 Z",true),help,action);
 /// <summary>
 /// A paused state shows the play triangle and a playing state shows two pause bars.
 /// </summary>
 public static FrameworkElement PlaybackIcon(bool paused)=>ControlIcon(paused?"M 3,1 L 13,8 3,15 Z":"M 3,2 L 6,2 6,14 3,14 Z M 10,2 L 13,2 13,14 10,14 Z",true);
 public static FrameworkElement WindowIcon()=>ControlIcon("M 2,2 L 14,2 14,14 2,14 Z M 2,6 L 14,6 M 5,6 L 5,14");
 public static FrameworkElement LookupIcon()=>ControlIcon("M 11,6 A 5,5 0 1 1 1,6 A 5,5 0 1 1 11,6 M 10,10 L 15,15");
 public static FrameworkElement SpeakerIcon()=>ControlIcon("M 2,6 L 5,6 9,2 9,14 5,10 2,10 Z M 12,5 C 14,7 14,9 12,11 M 14,2 C 18,5 18,11 14,14");
 public static FrameworkElement DragHandle()
 {
  var marks=ControlIcon("M 1,1 A 1,1 0 1 0 3,1 A 1,1 0 1 0 1,1 M 5,1 A 1,1 0 1 0 7,1 A 1,1 0 1 0 5,1 M 1,5 A 1,1 0 1 0 3,5 A 1,1 0 1 0 1,5 M 5,5 A 1,1 0 1 0 7,5 A 1,1 0 1 0 5,5 M 1,9 A 1,1 0 1 0 3,9 A 1,1 0 1 0 1,9 M 5,9 A 1,1 0 1 0 7,9 A 1,1 0 1 0 5,9",true);
  marks.Width=6;marks.Height=10;marks.Opacity=.45;return marks;
 }
 static Path ControlIcon(string data,bool filled=false)
 {
  // Filled icons take their colour through Fill with no stroke. Outline icons take it through a
  // 1.5-wide rounded stroke. Hit testing is off so clicks reach the host button.
  var icon=new Path{Data=Geometry.Parse(data),Width=14,Height=14,Stretch=Stretch.Uniform,StrokeThickness=filled?0:1.5,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,IsHitTestVisible=false};
  BindIconColor(icon,filled?Path.FillProperty:Path.StrokeProperty);return icon;
 }
 static void BindIconColor(FrameworkElement icon,DependencyProperty property)
 {
  // The binding tracks later Foreground changes on the host. Outside any Control, it finds no
  // source and leaves the shape unpainted.
  icon.SetBinding(property,new System.Windows.Data.Binding("Foreground"){RelativeSource=new(System.Windows.Data.RelativeSourceMode.FindAncestor,typeof(Control),1)});
 }
 public static Brush ControlForeground(string preferred,string background)
 {
  var front=(Color)global::System.Windows.Media.ColorConverter.ConvertFromString(preferred);
  var back=(Color)global::System.Windows.Media.ColorConverter.ConvertFromString(background);
  static double Channel(byte value)=>value/255.0 is var c&&c<=.03928?c/12.92:Math.Pow((c+.055)/1.055,2.4);
  static double Luminance(Color c)=>.2126*Channel(c.R)+.7152*Channel(c.G)+.0722*Channel(c.B);
  var preferredLuminance=Luminance(front);var backgroundLuminance=Luminance(back);
  // This check asks for a ratio of at least 4.5, stricter than PhoneticBrush. For example,
  // "#FFFFFF" on "#FFFFFF" gives a ratio of 1, so the fallback runs: white=1.05/1.05=1 and
  // black=1.05/.05=21, and the result is black.
  if((Math.Max(preferredLuminance,backgroundLuminance)+.05)/(Math.Min(preferredLuminance,backgroundLuminance)+.05)>=4.5) return Brush(preferred);
  var white=1.05/(backgroundLuminance+.05);var black=(backgroundLuminance+.05)/.05;return white>=black?Brushes.White:Brushes.Black;
 }
 public static FrameworkElement FollowVisibilityIcon(bool visible)
 {
  // 跟随窗按钮只表达“窗口显示/隐藏”，不复用播放/音效的符号。
  var stage=new Grid{Width=16,Height=14,IsHitTestVisible=false};
  stage.Children.Add(new Path{Data=Geometry.Parse("M 1,7 C 3.2,3.5 5.3,2 8,2 C 10.7,2 12.8,3.5 15,7 C 12.8,10.5 10.7,12 8,12 C 5.3,12 3.2,10.5 1,7 Z"),StrokeThickness=1.35,Stretch=Stretch.Fill});
  stage.Children.Add(new Ellipse{Width=4,Height=4,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center});
  if(!visible) stage.Children.Add(new Path{Data=Geometry.Parse("M 2,1 L 14,13"),StrokeThickness=1.7,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Stretch=Stretch.Fill});
  // The pupil ellipse is filled, while the eye outline and the slash are stroked. All three follow
  // the host's Foreground.
  foreach(var child in stage.Children.OfType<Shape>())BindIconColor(child,child is Ellipse?Path.FillProperty:Path.StrokeProperty);
  return stage;
 }
 public static Button ActionButton(object label,string help,Action action)
 {
  // Requires a running Application whose resources hold this style key, because FindResource
  // throws otherwise. Focusable is false, so clicking does not take keyboard focus. The help text
  // doubles as the automation name, which gives icon-only buttons a name screen readers can
  // announce.
  var button=new Button{Content=label,ToolTip=help,MinWidth=24,Height=26,Padding=new(3,0,3,0),Margin=new(1),Style=(Style)System.Windows.Application.Current.FindResource("WELVOROPlaybackButtonStyle"),Foreground=Brushes.White,Background=Brush("#FFFFFF",.08),BorderThickness=new(0),Focusable=false};
  button.SetValue(AutomationProperties.NameProperty,help);button.Click+=(_,_)=>action();return button;
 }
}
