/*
 * Checks a block reference and everything reachable from it (its definition, its attributes and
 * the entities nested in that definition) and throws if any of these objects is still tied to an
 * associative network or has dependent associative actions. It runs inside a caller's transaction
 * and only reads objects.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RenvaTro.AutoCAD;

internal static class StandardPartConstraintGuard
{
    public static void EnsureDetached(Transaction transaction, ObjectId referenceId)
    {
        // Each id is checked once, so a definition shared by several nested references is walked a
        // single time.
        var visited = new HashSet<ObjectId>();
        void Visit(ObjectId id)
        {
            if (id.IsNull || !visited.Add(id))
            {
                return;
            }

            var obj = transaction.GetObject(id, OpenMode.ForRead);
            if (!AssocNetwork.GetInstanceFromObject(id, false, false, "").IsNull)
            {
                throw new InvalidOperationException("标准件静态实例仍含有关联约束网络，拒绝转入图纸。");
            }
            if (AssocAction.GetActionsDependentOnObject(obj, true, true).Count > 0)
            {
                throw new InvalidOperationException("标准件静态实例仍被关联动作引用，拒绝转入图纸。");
            }
            // Only references and block definitions are descended into. Any other entity is a leaf
            // that gets just the two associativity checks.
            if (obj is BlockReference reference)
            {
                Visit(reference.BlockTableRecord);
                foreach (ObjectId attributeId in reference.AttributeCollection)
                    Visit(attributeId);
            }
            else if (obj is BlockTableRecord record)
            {
                foreach (ObjectId nested in record)
                    Visit(nested);
            }
        }
        Visit(referenceId);
    }
}
