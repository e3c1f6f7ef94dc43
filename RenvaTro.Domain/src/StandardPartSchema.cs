/*
 * Turns a spreadsheet profile and a template's parameter list into a reviewable schema draft.
 * Draft validates the inputs, guesses the part type and standard code from the name, then builds
 * one field per column by pairing it with a writable parameter through Normalize. Every unresolved
 * point becomes an issue, and the draft counts as high-confidence only when none remain. The last
 * two records carry a reviewer's answers.
 */
using System.Globalization;
using System.Text;

namespace RenvaTro.Domain;
public sealed record StandardPartSchemaDraft(string Name,string PartType,string StandardCode,string SpecificationColumn,StandardPartSpecificationType SpecificationType,StandardPartFieldDraft[] Fields,bool HighConfidence,string[] Issues);
public static class StandardPartSchema
{
 public static StandardPartSchemaDraft Draft(string name,StandardPartWorkbookProfile workbook,TemplateInspection template)
 {
  if(string.IsNullOrWhiteSpace(name))throw new ArgumentException("标准名称不能为空。",nameof(name));ArgumentNullException.ThrowIfNull(workbook);ArgumentNullException.ThrowIfNull(template);
  // Every row must be as long as the header row, so the column index used below never runs past a
  // row.
  if(workbook.Headers is null||workbook.Rows is null||template.Parameters is null||workbook.Headers.Length==0||workbook.Rows.Length==0||workbook.Rows.Any(row=>row.Length!=workbook.Headers.Length))throw new ArgumentException("参数表草稿无效。",nameof(workbook));
  // Checks the three keywords in a fixed order, so a name that contains more than one takes the
  // first match.
  var partType=name.Contains("螺栓",StringComparison.Ordinal)?"螺栓":name.Contains("螺母",StringComparison.Ordinal)?"螺母":name.Contains("垫圈",StringComparison.Ordinal)?"垫圈":null;
  // A code that does not start with "GB" (any case) is dropped and reported as an issue.
  var code=StandardPartRequest.ExtractName(name);if(code is not null&&!code.StartsWith("GB",StringComparison.OrdinalIgnoreCase))code=null;
  var editable=template.Parameters.Where(parameter=>!parameter.ReadOnly&&!string.IsNullOrWhiteSpace(parameter.PropertyName)).ToArray();
  // A column maps only when exactly one editable parameter has the same normalized name and
  // accepts every distinct value, and no other header normalizes the same way. The specification
  // column always gets a group select. Values "8" and "10" give a number input, while "M8" or a
  // blank cell gives a text input.
  var fields=workbook.Headers.Select((header,index)=>{var values=workbook.Rows.Select(row=>row[index].Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();var matches=editable.Where(parameter=>Normalize(parameter.PropertyName)==Normalize(header)&&values.All(value=>StandardPartCadValue.IsCompatible(parameter,value))).ToArray();var unique=matches.Length==1&&workbook.Headers.Count(other=>Normalize(other)==Normalize(header))==1;var control=index==workbook.SpecificationColumn?StandardPartInputControl.GroupSelect:values.All(value=>double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out _))?StandardPartInputControl.NumberInput:StandardPartInputControl.TextInput;
    // The field is required only when no row is blank. Unmapped fields default to text, "NoUnits"
    // and no allowed values.
    return new StandardPartFieldDraft(header,unique?matches[0].BlockName:null,unique?matches[0].PropertyName:null,unique?StandardPartMappingConfidence.Exact:StandardPartMappingConfidence.None,control,workbook.Rows.All(row=>!string.IsNullOrWhiteSpace(row[index])),values,false,unique?matches[0].ValueKind:StandardPartCadValueKind.String,unique?matches[0].Units:"NoUnits",unique?matches[0].AllowedValues??[]:[]);
  }).ToArray();
  // One issue is added per unmapped column.
  var issues=new List<string>();if(partType is null)issues.Add("零件类型待确认。");if(code is null)issues.Add("标准代号待确认。");if(workbook.SpecificationColumn is null||workbook.SpecificationType==StandardPartSpecificationType.Unknown)issues.Add("规格列或规格类型待确认。");if(editable.Length==0)issues.Add("DWG 副本没有可写的动态块参数候选。");foreach(var field in fields.Where(field=>field.Confidence==StandardPartMappingConfidence.None))issues.Add($"Excel 列『{field.ExcelColumn}』没有唯一同名 CAD 参数映射。");
  return new(name.Trim(),partType,code,workbook.SpecificationColumn is int index?workbook.Headers[index]:null,workbook.SpecificationType,fields,issues.Count==0,issues.ToArray());
 }
 /// <summary>
 /// "Bolt_Length" and "bolt length" both become "BOLTLENGTH". FormKC also folds full-width
 /// characters.
 /// </summary>
 private static string Normalize(string value)=>(new string(value.Normalize(NormalizationForm.FormKC).Where(character=>!char.IsWhiteSpace(character)&&character is not '_' and not '-').ToArray())).ToUpperInvariant();
}
public sealed record StandardPartFieldChoice(string ExcelColumn,string? CadBlock,string? CadParameter,bool Ignore=false);
public sealed record StandardPartReviewInput(string PartType,string StandardCode,string SpecificationColumn,StandardPartFieldChoice[] Fields);
