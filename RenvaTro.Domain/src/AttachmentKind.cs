/*
 * The kinds of attachment a standard-part import accepts, told apart by file extension.
 */
namespace RenvaTro.Domain;

public enum AttachmentKind
{
    Dwg,
    Dxf,
    Xlsx,
    Xls
}
