/*
 * Holds a fixed set of Keyword values, each built once by DicomGlobal.Keyword from the shared
 * group number 0x6E15 and one element number. They are exposed as static fields so other internal
 * code can reference them instead of rebuilding them.
 */
#nullable disable
using WelroVo;
using WelroVo.Enums;

internal sealed class DicomKeywordTable
{
  /// <summary>
  /// Every field below uses this value, so changing it moves all the keywords to another group at
  /// once.
  /// </summary>
  private const ushort Group = 0x6E15;

  /// <summary>
  /// Each field name spells the group and element in hex; for example, KeywordTag6E157A0A is group
  /// 0x6E15, element 0x7A0A. Keep the name and the arguments in step when adding a field.
  /// </summary>
  internal static readonly Keyword KeywordTag6E15007A = DicomGlobal.Keyword(Group, 0x007A);
  /// <summary>
  /// From here the elements run from 0x7A00 to 0x7A28 but not contiguously: 0x7A02, 0x7A12, 0x7A13,
  /// 0x7A17 and 0x7A1B to 0x7A1F are absent, so any of those needs its own new field.
  /// </summary>
  internal static readonly Keyword KeywordTag6E157A00 = DicomGlobal.Keyword(Group, 0x7A00);
  internal static readonly Keyword KeywordTag6E157A01 = DicomGlobal.Keyword(Group, 0x7A01);
  internal static readonly Keyword KeywordTag6E157A03 = DicomGlobal.Keyword(Group, 0x7A03);
  internal static readonly Keyword KeywordTag6E157A04 = DicomGlobal.Keyword(Group, 0x7A04);
  internal static readonly Keyword KeywordTag6E157A05 = DicomGlobal.Keyword(Group, 0x7A05);
  internal static readonly Keyword KeywordTag6E157A06 = DicomGlobal.Keyword(Group, 0x7A06);
  internal static readonly Keyword KeywordTag6E157A07 = DicomGlobal.Keyword(Group, 0x7A07);
  internal static readonly Keyword KeywordTag6E157A08 = DicomGlobal.Keyword(Group, 0x7A08);
  internal static readonly Keyword KeywordTag6E157A09 = DicomGlobal.Keyword(Group, 0x7A09);
  internal static readonly Keyword KeywordTag6E157A0A = DicomGlobal.Keyword(Group, 0x7A0A);
  internal static readonly Keyword KeywordTag6E157A0B = DicomGlobal.Keyword(Group, 0x7A0B);
  internal static readonly Keyword KeywordTag6E157A0C = DicomGlobal.Keyword(Group, 0x7A0C);
  internal static readonly Keyword KeywordTag6E157A0D = DicomGlobal.Keyword(Group, 0x7A0D);
  internal static readonly Keyword KeywordTag6E157A0E = DicomGlobal.Keyword(Group, 0x7A0E);
  internal static readonly Keyword KeywordTag6E157A0F = DicomGlobal.Keyword(Group, 0x7A0F);
  internal static readonly Keyword KeywordTag6E157A10 = DicomGlobal.Keyword(Group, 0x7A10);
  internal static readonly Keyword KeywordTag6E157A11 = DicomGlobal.Keyword(Group, 0x7A11);
  internal static readonly Keyword KeywordTag6E157A14 = DicomGlobal.Keyword(Group, 0x7A14);
  internal static readonly Keyword KeywordTag6E157A15 = DicomGlobal.Keyword(Group, 0x7A15);
  internal static readonly Keyword KeywordTag6E157A16 = DicomGlobal.Keyword(Group, 0x7A16);
  internal static readonly Keyword KeywordTag6E157A18 = DicomGlobal.Keyword(Group, 0x7A18);
  internal static readonly Keyword KeywordTag6E157A19 = DicomGlobal.Keyword(Group, 0x7A19);
  internal static readonly Keyword KeywordTag6E157A1A = DicomGlobal.Keyword(Group, 0x7A1A);
  internal static readonly Keyword KeywordTag6E157A20 = DicomGlobal.Keyword(Group, 0x7A20);
  internal static readonly Keyword KeywordTag6E157A21 = DicomGlobal.Keyword(Group, 0x7A21);
  internal static readonly Keyword KeywordTag6E157A22 = DicomGlobal.Keyword(Group, 0x7A22);
  internal static readonly Keyword KeywordTag6E157A23 = DicomGlobal.Keyword(Group, 0x7A23);
  internal static readonly Keyword KeywordTag6E157A24 = DicomGlobal.Keyword(Group, 0x7A24);
  internal static readonly Keyword KeywordTag6E157A25 = DicomGlobal.Keyword(Group, 0x7A25);
  internal static readonly Keyword KeywordTag6E157A26 = DicomGlobal.Keyword(Group, 0x7A26);
  internal static readonly Keyword KeywordTag6E157A27 = DicomGlobal.Keyword(Group, 0x7A27);
  internal static readonly Keyword KeywordTag6E157A28 = DicomGlobal.Keyword(Group, 0x7A28);

  /// <summary>
  /// The private constructor, together with sealed, means the class is never instantiated and only
  /// holds the static fields, which are initialised before the first of them is read.
  /// </summary>
  private DicomKeywordTable()
  {
  }
}
