/*
 * Defines the contract each built-in part family implements to draw a part into a block definition
 * on outline, thin and center layers.
 */
using RenvaTro.Domain;
using Autodesk.AutoCAD.DatabaseServices;

namespace RenvaTro.AutoCAD;

/// <summary>
/// Renderer adapter for one built-in part family.
/// </summary>
internal interface IBuiltInPartRenderer
{
    string FamilyId { get; }
    void Draw(Database database, Transaction transaction, BlockTableRecord definition, BuiltInPart part,
        ObjectId outlineLayerId, ObjectId thinLayerId, ObjectId centerLayerId, bool endView = false);
}
