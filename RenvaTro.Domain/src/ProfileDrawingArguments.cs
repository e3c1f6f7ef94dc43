/*
 * Record for a profile-bar drawing request; deserialization needs kind, spec and length, and every
 * other field is optional.
 */
using System.Text.Json.Serialization;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed record ProfileDrawingArguments(
  [property:JsonRequired]string Kind,[property:JsonRequired]string Spec,[property:JsonRequired]double Length,string Name="型材",
  string Material=null,string[] Tech=null,string[] Assumptions=null,string Paper=null,double?Scale=null,
  string Orientation=null,CadPoint?Origin=null,Dictionary<string,string> Title=null);
