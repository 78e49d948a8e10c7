/*
 * Integer codes for the kinds of value a cell holds, numbered from 1.
 */
namespace SelraRel.Documents;

public static class CellValueType
{
    public const int String = 1;
    public const int Number = 2;
    public const int Boolean = 3;
    public const int ForceString = 4;
}
