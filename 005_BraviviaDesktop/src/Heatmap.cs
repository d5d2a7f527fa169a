/*
 * Draws a list of labelled decimal values as a line, bar, pie or doughnut chart inside a single
 * WPF element, and lets the user pick one value by mouse or arrow keys. OnRender picks the pie or
 * the axis drawing path, and each path also records where things were drawn: the pie path stores
 * its centre and radius, and the axis path fills a list of column rectangles. Hit reads that
 * stored geometry, so mouse picking only works after at least one render. The selected index is
 * shared by the mouse handlers, the key handlers, the focus outline and the tooltip text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;

namespace Bravivia.Desktop;

internal enum InsightChartKind { Line, Bar, Pie, Doughnut }
/// <summary>
/// Cost and Profit are read only when the chart is built with compare set, where they become the
/// second and third series and appear in descriptions.
/// </summary>
internal record InsightPoint(string Label, decimal Value, decimal Cost=0, decimal Profit=0, long Id=0);
internal sealed class InsightChart:FrameworkElement
{
 readonly System.Collections.Generic.IReadOnlyList<InsightPoint> _points;
 readonly InsightChartKind _kind;
 readonly bool _compare;
 readonly Func<decimal,string> _format;
 readonly Action<int>? _open;
 /// <summary>
 /// Column rectangles from the last axis render, paired with their point index; this list is
 /// cleared on every render and stays empty for pie charts.
 /// </summary>
 readonly System.Collections.Generic.List<(Rect Rect,int Index)> _hits=new();
 /// <summary>
 /// Index into _points of the current choice; it starts at 0 and is changed by hovering, clicking
 /// or the arrow keys.
 /// </summary>
 int _selected;
 Point _center;
 double _radius;
 static readonly Color[] Colors={Color.FromRgb(29,78,216),Color.FromRgb(14,165,164),Color.FromRgb(139,92,246),Color.FromRgb(245,158,11),Color.FromRgb(236,72,153),Color.FromRgb(100,116,139),Color.FromRgb(16,185,129),Color.FromRgb(239,68,68)};
 public InsightChart(string title,InsightChartKind kind,System.Collections.Generic.IReadOnlyList<InsightPoint> points,Func<decimal,string> format,Action<int>? open=null,bool compare=false)
 {_kind=kind;_points=points;_format=format;_open=open;_compare=compare;FlowDirection=FlowDirection.LeftToRight;Height=245;MinWidth=260;Focusable=true;Cursor=open==null?Cursors.Arrow:Cursors.Hand;
  AutomationProperties.SetName(this,title+". استخدم الأسهم لاختيار البيانات وEnter للتفاصيل.");
  SizeChanged+=(_,_)=>InvalidateVisual();GotKeyboardFocus+=(_,_)=>InvalidateVisual();LostKeyboardFocus+=(_,_)=>InvalidateVisual();
  MouseMove+=(_,e)=>{int i=Hit(e.GetPosition(this));if(i>=0){_selected=i;ToolTip=Description(i);InvalidateVisual();}};
  MouseLeftButtonUp+=(_,e)=>{int i=Hit(e.GetPosition(this));if(i>=0){_selected=i;Focus();Ui.Try(()=>_open?.Invoke(i));}};
  // Arrow keys step with wrap-around, and adding Count-1 modulo Count is a step back: with 5
  // points and index 0, Left gives (0+4)%5 = 4.
  KeyDown+=(_,e)=>{if(_points.Count==0)return;if(e.Key is Key.Left or Key.Right or Key.Up or Key.Down){_selected=(_selected+(e.Key is Key.Right or Key.Down?1:_points.Count-1))%_points.Count;ToolTip=Description(_selected);InvalidateVisual();e.Handled=true;}else if(e.Key is Key.Enter or Key.Space){Ui.Try(()=>_open?.Invoke(_selected));e.Handled=true;}};
 }
 string Description(int i)=>_points[i].Label+": "+_format(_points[i].Value)+(_compare?" • التكلفة: "+_format(_points[i].Cost)+" • الربح: "+_format(_points[i].Profit):"");
 static Brush Paint(int i)=>new SolidColorBrush(Colors[i%Colors.Length]);
 void Text(DrawingContext dc,string value,Point at,double size=12,Brush? brush=null,double width=180,TextAlignment? alignment=null)
 {value=L.T(value);bool rtl=value.Any(c=>c>=0x600 && c<=0x6FF);var t=new FormattedText(value,System.Globalization.CultureInfo.InvariantCulture,rtl?FlowDirection.RightToLeft:FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,brush??Ui.Muted,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(20,width),MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};if(alignment!=null)t.TextAlignment=alignment.Value;dc.DrawText(t,at);}
 protected override void OnRender(DrawingContext dc)
 {base.OnRender(dc);_hits.Clear();double w=ActualWidth,h=ActualHeight;if(w<100||h<100)return;
  // The transparent fill makes the whole area hit-testable, so mouse events also arrive over empty
  // parts of the chart.
  dc.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,w,h));
  // A pie with no positive value has nothing to divide, so it gets the empty-data message instead.
  if(_points.Count==0||(_kind is InsightChartKind.Pie or InsightChartKind.Doughnut && _points.All(p=>p.Value<=0))){Text(dc,"لا توجد بيانات لهذه الفترة",new Point(12,80),15,null,w-24);return;}
  if(_kind is InsightChartKind.Pie or InsightChartKind.Doughnut) DrawPie(dc,w,h);else DrawCartesian(dc,w,h);
  if(IsKeyboardFocused){dc.DrawRoundedRectangle(null,new Pen(Ui.Accent,2),new Rect(1,1,w-2,h-2),6,6);Text(dc,Description(_selected),new Point(8,h-23),12,Ui.Accent,w-16);}
 }
 void DrawPie(DrawingContext dc,double width,double height)
 {_center=new Point(width*.29,height*.46);_radius=Math.Min(width*.25,height*.36);decimal total=_points.Where(p=>p.Value>0).Sum(p=>p.Value);double start=-Math.PI/2;
  for(int i=0;i<_points.Count;i++){if(_points[i].Value<=0)continue;double angle=(double)(_points[i].Value/total)*Math.PI*2;Point a=new(_center.X+_radius*Math.Cos(start),_center.Y+_radius*Math.Sin(start)),b=new(_center.X+_radius*Math.Cos(start+angle),_center.Y+_radius*Math.Sin(start+angle));
   // A slice that spans the whole circle is drawn as an ellipse, because an arc whose end equals
   // its start would draw nothing.
   if(angle>=Math.PI*2-.000001)dc.DrawEllipse(Paint(i),null,_center,_radius,_radius);else{var geo=new StreamGeometry();using(var g=geo.Open()){g.BeginFigure(_center,true,true);g.LineTo(a,true,false);g.ArcTo(b,new Size(_radius,_radius),0,angle>Math.PI,SweepDirection.Clockwise,true,false);}dc.DrawGeometry(Paint(i),new Pen(Brushes.White,2),geo);}start+=angle;}
  if(_kind==InsightChartKind.Doughnut){dc.DrawEllipse(Brushes.White,null,_center,_radius*.61,_radius*.61);Text(dc,"الإجمالي",new Point(_center.X-_radius*.5,_center.Y-22),12,null,_radius,TextAlignment.Center);Text(dc,_format(total),new Point(_center.X-_radius*.58,_center.Y),14,Ui.Accent,_radius*1.16,TextAlignment.Center);}
  // The legend lists at most the first 7 points, and the percentages are worked out against the
  // positive-only total.
  for(int i=0;i<Math.Min(7,_points.Count);i++){int y=12+i*29;dc.DrawRoundedRectangle(Paint(i),null,new Rect(width*.57,y+5,10,10),3,3);Text(dc,_points[i].Label+" "+(_points[i].Value/total*100).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"%",new Point(width*.61,y),12,null,width*.38);}
  if(_points.Any(p=>p.Value<0))Text(dc,"يعرض الرسم القيم الموجبة فقط",new Point(8,height-25),11,null,width-16);
 }
 void DrawCartesian(DrawingContext dc,double width,double height)
 {double left=58,bottom=height-53,top=15,plotHeight=bottom-top,right=width-12,plotWidth=right-left;decimal[] values=_points.SelectMany(p=>_compare?new[]{p.Value,p.Cost,p.Profit}:new[]{p.Value}).ToArray();decimal max=Math.Max(1,values.Max()),min=Math.Min(0,values.Min());double y(decimal value)=>bottom-(double)((value-min)/(max-min))*plotHeight;
  // Four gridlines are drawn, at min, one third, two thirds and max.
  for(int line=0;line<=3;line++){decimal value=min+(max-min)*line/3;double gridY=y(value);dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(230,235,244)),1),new Point(left,gridY),new Point(right,gridY));Text(dc,Compact(value),new Point(0,gridY-10),10,null,55);}
  // Each series keeps its own previous point, so line segments join only points of the same
  // series.
  double step=plotWidth/Math.Max(1,_points.Count), zero=y(0); Point?[] previous=new Point?[3];
  for(int i=0;i<_points.Count;i++)
  {var p=_points[i];decimal[] series=_compare?new[]{p.Value,p.Cost,p.Profit}:new[]{p.Value};
   for(int s=0;s<series.Length;s++){double px=left+step*(i+.5),py=y(series[s]);
    if(_kind==InsightChartKind.Line){Point cur=new(px,py);if(previous[s]!=null)dc.DrawLine(new Pen(Paint(s),2.5),previous[s]!.Value,cur);dc.DrawEllipse(Paint(s),null,cur,_selected==i?4:2.5,_selected==i?4:2.5);previous[s]=cur;}
    else{double barWidth=Math.Max(2,step*.7/series.Length);double x=left+step*i+step*.15+s*barWidth;dc.DrawRoundedRectangle(Paint(_compare?s:i),null,new Rect(x,Math.Min(py,zero),barWidth,Math.Max(1,Math.Abs(zero-py))),3,3);}}
   // The hit area is the whole column height, so any point above or below a bar still selects it.
   _hits.Add((new Rect(left+step*i,top,step,plotHeight),i));
   // With more than 10 points, only the first and last labels are drawn, so the labels do not
   // overlap.
   if(_points.Count<=10||i==0||i==_points.Count-1)Text(dc,p.Label,new Point(left+step*i,bottom+5),10,null,Math.Max(20,step));
  }
  if(_compare){double x=width-240;foreach(var (label,color) in new[]{("المبيعات",0),("التكلفة",1),("الربح",2)}){dc.DrawEllipse(Paint(color),null,new Point(x,height-11),4,4);Text(dc,label,new Point(x+8,height-20),11,null,60);x+=78;}}
 }
 /// <summary>
 /// The value 1,500,000 gives "1.5M", 2,340 gives "2.3K" and 950 gives "950".
 /// </summary>
 static string Compact(decimal value)=>Math.Abs(value)>=1000000?(value/1000000).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"M":Math.Abs(value)>=1000?(value/1000).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"K":value.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture);
 int Hit(Point position)
 {if(_kind is InsightChartKind.Pie or InsightChartKind.Doughnut){double dx=position.X-_center.X,dy=position.Y-_center.Y;if(dx*dx+dy*dy>_radius*_radius)return -1;decimal total=_points.Where(p=>p.Value>0).Sum(p=>p.Value);if(total==0)return -1;double angle=(Math.Atan2(dy,dx)+Math.PI/2+Math.PI*2)%(Math.PI*2),start=0;for(int i=0;i<_points.Count;i++){if(_points[i].Value<=0)continue;start+=(double)(_points[i].Value/total)*Math.PI*2;if(angle<=start)return i;}return -1;}
  foreach(var hit in _hits){var r=hit.Rect;if(r.Contains(position))return hit.Index;}return -1;
 }
}
