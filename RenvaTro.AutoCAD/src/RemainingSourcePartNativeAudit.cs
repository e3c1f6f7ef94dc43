/*
 * Checks a newly inserted catalogued-fastener block reference against its catalogue entry inside
 * the caller's transaction, and throws CadOperationException at the first mismatch. The checks run
 * in this order: placement and layer, definition units, entity styles, entity counts for the
 * part's kind, circle planes, feature evidence from RemainingSourcePartFeatureAudit, and finally
 * the stored identity snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class RemainingSourcePartNativeAudit
{
    internal static FeatureAuditResult Verify(Database db, Transaction tx, ObjectId id, BuiltInRemainingSourcePart p,
        ObjectId? createdDefinition = null, CadPoint? insertion = null)
    {
        // This always throws, so each later check runs only after all earlier ones have passed.
        void fail(string s)=>throw new CadOperationException("builtin_feature_missing", $"{p.StandardCode} {p.Specification}实体核验失败：{s}；事务已回滚。");
        if(id.IsErased||tx.GetObject(id,OpenMode.ForRead)is not BlockReference)fail("本次创建的块参照缺失");
        var b=(BlockReference)tx.GetObject(id,OpenMode.ForRead);
        if(createdDefinition is{} d&&b.BlockTableRecord!=d)fail("块定义不是本次创建");
        if(insertion is{} e)
        {
            var q
=b.Position;
            // Only X and Y of the expected point are compared, within 1e-7; Z is required to be
            // exactly 0 further down.
            if(q.DistanceTo(new(e.X,e.Y,0))>.0000001)fail("插入位置不符");
        }
        // The reference must be unrotated, unscaled (all three factors exactly 1) and on the
        // 1轮廓实线层 layer.
        if(!(b.Position.Z==0&&b.Rotation==0&&b.ScaleFactors.X==1&&b.ScaleFactors.Y==1&&b.ScaleFactors.Z==1&&b.Layer=="1轮廓实线层"))
            fail("三视图观察方向、比例或块图层不符");
 var btr=(BlockTableRecord)tx.GetObject(b.BlockTableRecord,OpenMode.ForRead);
        if(btr.Units!=UnitsValue.Millimeters)fail("块定义单位不是毫米");
        Entity[] all=[.. btr.Cast<ObjectId>().Where(x=>!x.IsErased).Select(x=>(Entity)tx.GetObject(x,OpenMode.ForRead))];
        Line[]l=[.. all.OfType<Line>()];
        Circle[]c=[.. all.OfType<Circle>()];
        Arc[]arcs=[.. all.OfType<Arc>()];
        // The reference itself is prepended, so it must meet the same ByLayer rules; linetype
        // scale must be 0.2 on 3中心线层 and 1 elsewhere, matching the renderer.
        foreach(var x in Enumerable.Prepend(all,b)){bool main=x.Visible& x.ColorIndex==256&x.LineWeight==LineWeight.ByLayer&x.Linetype=="ByLayer"&
                Math.Abs(x.LinetypeScale-(x.Layer=="3中心线层"?.2:1))<=.00000001&x.Transparency.IsByLayer;
            if(!main||x.Layer is not("1轮廓实线层"or"3中心线层"))fail("存在图层或线型不符合的实体");
        }
        (int Lines,int Circles,int Arcs,int CenterLines,string Features) expected=p.Kind switch
        {
            "set-screw"=>(20,1,0,2,"主视/俯视杆部和端视开槽"),
            "stud"=>(14,1,0,2,"两端螺纹段和中间杆部"),
            "cotter"=>(11,1,0,0,"开口销双脚与弯头"),
            "spring-washer"=>(4,1,2,1,"弹簧垫圈开口端和螺旋轮廓"),
            "tab-washer"=>(8,1,2,0,"止动舌片和环形轮廓"),
            _=>(4,2,2,1,"挡圈开口、主体弧及钳孔")
        };
        foreach(var layer in new[]{"1轮廓实线层","3中心线层"})
            GbLayerExecutor.VerifyForStandardPart(db,tx,layer);
        // Centre lines are Line entities too, so the line total includes them: a set-screw needs
        // 20 + 2 = 22 lines, 2 of them on 3中心线层, plus 1 circle and 0 arcs.
        if(l.Length!=expected.Lines+expected.CenterLines||c.Length!=expected.Circles||arcs.Length!=expected.Arcs||
            l.Count(x=>x.Layer=="3中心线层")!=expected.CenterLines)
            fail($"三视图缺少或多出实体：需要核对{expected.Features}；实际线/圆/弧={l.Length}/{c.Length}/{arcs.Length}。");
        foreach(var circle in c)
            if(circle.Center.Z!=0||circle.Thickness!=0||(circle.Normal-Vector3d.ZAxis).Length>.0000001)
                fail("圆孔或端视轮廓平面错误");
        // Lines are passed with no centre and zero radius and sweep; arcs keep their centre,
        // radius and TotalAngle.
        var auditedEdges=new System.Collections.Generic.List<PlateObservedEdge>();
        foreach(var line in l)
            auditedEdges.Add(new(new(line.StartPoint.X,line.StartPoint.Y),new(line.EndPoint.X,line.EndPoint.Y),line.Layer,null,0,0));
        foreach(var arc in arcs)
            auditedEdges.Add(new(new(arc.StartPoint.X,arc.StartPoint.Y),new(arc.EndPoint.X,arc.EndPoint.Y),arc.Layer,new CadPoint(arc.Center.X,arc.Center.Y),arc.Radius,arc.TotalAngle));
        var auditedCircles=c.Select(circle=>new FeatureCircle(new CadPoint(circle.Center.X,circle.Center.Y),circle.Radius,circle.Layer,true)).ToArray();
        var evidence=RemainingSourcePartFeatureAudit.Check(p,auditedEdges,auditedCircles);
        if(!evidence.Success)fail(evidence.Message);
        var identity=BuiltInPartIdentityNative.Read(b,tx);
        // Dimensions must match element by element in catalogue order.
        if(identity is not{Version:12}||identity.CatalogId!=p.Id||identity.FamilyId!=p.FamilyId||
            identity.StandardCode!=p.StandardCode||identity.View!="standard_three_view"||
            identity.DrawingConvention!="remaining-source-standard-three-view-v1"||
            !identity.Dimensions.SequenceEqual(p.Dimensions))fail("标准来源或规格尺寸快照不一致");
        // The count reported covers definition entities only, without the reference.
        return new(true,evidence.Message,all.Length);
    }
}
