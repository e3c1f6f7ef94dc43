/*
 * Bearing load class, seal type and segment roles of a designed gearbox shaft.
 */
namespace RenvaTro.Domain;

public enum ShaftLoad
{
    Light,
    Normal,
    Heavy
}

public enum ShaftSeal
{
    Felt,
    Lip
}

public enum ShaftSegmentRole
{
    End,
    Seal,
    BearingSeat,
    Shoulder,
    Collar,
    GearSeat,
    GearTeeth
}
