/*
 * Stacks one 17-unit cell per Additional title-block field down the 25-unit binding strip,
 * starting from the inner frame's top edge, and splits each cell into a 7-unit label row over a
 * value row. A failure raises BandLayoutException, which carries a code and the tags of the
 * affected fields.
 */
namespace RenvaTro.Domain;

public sealed record AdditionalBandLayout(FrameLayout Frame,IReadOnlyList<BandCell> Cells,IReadOnlyList<FrameLine> Lines);
public sealed class BandLayoutException(string code,string message,IReadOnlyList<string> tags):ArgumentException(message){public string Code{get;}=code;public IReadOnlyList<string> Tags{get;}=Array.AsReadOnly(tags.ToArray());}

public static class AdditionalBand
{ public static AdditionalBandLayout Layout(FrameOptions options,bool enabled)
 { var frame=FrameTools.Layout(options);if(!enabled)return new(frame,Array.Empty<BandCell>(),Array.Empty<FrameLine>());
   if(!options.Binding) throw new BandLayoutException("binding_required","附加栏需要 25mm 装订边。",Array.Empty<string>());
   var fields=TitleBlockData.Fields.Where(f=>f.Additional).ToArray();
   var top=frame.InnerOpposite.Y;var bottom=frame.InnerFirst.Y;
   // Field i overflows when its lower edge top-(i+1)*17 falls below the inner bottom edge. With
   // top 287 and bottom 10, the first field listed is i=16, whose edge is -2.
   var overflow=fields.Where((_,index)=>top-(index+1)*17<bottom).Select(f=>f.Tag).ToArray();
   if(overflow.Length!=0) throw new BandLayoutException("band_overflow","附加栏空间不足，未绘制："+string.Join("、",overflow),overflow);
   var holderBottom=top-fields.Length*17;
   // A center mark conflicts when the frame's vertical midpoint lies inside the band. The tags
   // then name each cell whose span contains that midpoint.
   if(options.CenterMarks&&frame.Height/2d>=holderBottom&&frame.Height/2d<=top)
    throw new BandLayoutException("band_center_conflict","附加栏与左对中符号冲突；请调整幅面、方向或明确关闭对中符号。",fields.Where((_,i)=>frame.Height/2d>=top-(i+1)*17&&frame.Height/2d<=top-i*17).Select(f=>f.Tag).ToArray());
   var cells=new List<BandCell>();var ys=new SortedSet<double>();
   for(var i=0;i<fields.Length;i++){ var y=top-i*17;var f=fields[i];cells.Add(new BandCell(f.Tag,f.Label,new(0,y-7),new(25,y),new(0,y-17),new(25,y-7)));ys.Add(y);ys.Add(y-7);ys.Add(y-17);}
   var lines=ys.Select(y=>new FrameLine(new(0,y),new(25,y),"7标注层")).ToArray();
   // The returned frame drops its labels inside the strip and its full-width horizontal strip
   // lines on the band layer.
   return new(frame with{Labels=frame.Labels.Where(l=>!(l.Position.X>0&&l.Position.X<25&&l.Position.Y>=bottom&&l.Position.Y<=top)).ToArray(),Lines=frame.Lines.Where(l=>!(l.Layer=="7标注层"&&l.Start.X==0&&l.End.X==25&&l.Start.Y==l.End.Y)).ToArray()},Array.AsReadOnly(cells.ToArray()),Array.AsReadOnly(lines));
 }
}
