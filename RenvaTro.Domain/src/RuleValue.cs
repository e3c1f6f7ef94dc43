namespace RenvaTro.Domain;

/// <summary>
/// 構造規定値。値だけを保持せず、法令・指針・告示の根拠を必須として:
/// 表生成・検査・AIプロンプトへ流す。
/// </summary>
/// <param name="Practice">学会基準等、告示規定値と異なる実務値として出典を明記する。</param>
public sealed record RuleValue<T>(T Value, string Source, bool Practice = false);
