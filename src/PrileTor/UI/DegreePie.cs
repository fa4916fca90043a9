/*
 * Draws a small round progress marker for a word's familiarity degree, filled in proportion to
 * WordDisplay.DegreeFraction. Update takes the degree, font size and colour, skips identical
 * repeat calls, sizes the element from the font, sets a tooltip that doubles as the accessibility
 * name, and requests a redraw. OnRender then paints a faint full disc, the filled part (full disc
 * or pie slice), and an outline on top.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using WELVORO.Windows.Models;
namespace WELVORO.Windows.UI;
/// <summary>把历史熟悉度 1-5 转为 Word 手动进度标记：0 熟悉、4 掌握（满圆）。这是本应用自己的语义映射。</summary>
internal sealed class DegreePie:FrameworkElement
{
private int? _degree;
private (int? Degree,int FontSize,string Color)? _last;
private Brush _color=Brushes.MediumAquamarine;
public void Update(int? degree,int fontSize,string color)
{
// The first call always passes because _last starts null; after that, a call with the same degree,
// size and colour changes nothing.
if(_last is {} last&&last.Degree==degree&&last.FontSize==fontSize&&last.Color==color)return;
_last=(degree,fontSize,color);
// Degrees outside 1–5 count as unrecorded.
_degree=degree is>=1 and<=5 ? degree : null;
// Size is 60% of the font size with a floor of 8, so fontSize 20 gives 12 and fontSize 10 gives 8.
// The tooltip shows the mastered label for fraction 1, the familiar label for 0, otherwise degree
// minus one (degree 3 shows "2").
_color=Presentation.Brush(color);Width=Height=Math.Max(8,fontSize*.6);ToolTip=$"进度标记：{(_degree is {} value?(WordDisplay.DegreeFraction(value)==1?"掌握":WordDisplay.DegreeFraction(value)==0?"熟悉":(value-1).ToString()):"未记录")}";AutomationProperties.SetName(this,(string)ToolTip!);InvalidateVisual();
}
protected override void OnRender(DrawingContext context)
{
 // Subtracting 1 leaves room for the 0.7-wide outline, so size 12 gives radius 5.5.
 var center=new Point(Width/2,Height/2);var radius=(Math.Min(Width,Height)-1)/2;
 // The faint disc is drawn for every state, including unrecorded, so the marker's outline area
 // always shows.
 context.PushOpacity(.18);context.DrawEllipse(_color,null,center,radius,radius);context.Pop();
 switch(WordDisplay.DegreeFraction(_degree))
 {
 case 1:context.DrawEllipse(_color,null,center,radius,radius);break;
 case{} fraction and>0 and<1:
  // Angles start at the top (−π/2) and run clockwise, so fraction 0.25 ends at the right edge.
  var angle=-Math.PI/2+Math.PI*2*fraction;
  var geometry=new StreamGeometry();
  // The large-arc flag is set above half, so fraction 0.75 sweeps the long way round.
  using(var c=geometry.Open()){c.BeginFigure(center,true,true);c.LineTo(new Point(center.X,center.Y-radius),true,false);c.ArcTo(new Point(center.X+radius*Math.Cos(angle),center.Y+radius*Math.Sin(angle)),new Size(radius,radius),0,fraction>.5,SweepDirection.Clockwise,true,false);}
  context.DrawGeometry(_color,null,geometry);
  break;
}
context.DrawEllipse(null,new Pen(_color,.7),center,radius,radius);
}
}
