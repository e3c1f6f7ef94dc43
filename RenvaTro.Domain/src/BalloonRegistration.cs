/*
 * Records that store, with a version number, which registered block handles belong to each
 * balloon's internal id, plus observed handle-id pairs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record BalloonAssociationRow(Guid InternalId, string[] RegisteredBlockHandles);

public sealed record BalloonAssociationDocument(int Version, BalloonAssociationRow[] Rows);

public sealed record BalloonObservation(string Handle, string InternalId);
