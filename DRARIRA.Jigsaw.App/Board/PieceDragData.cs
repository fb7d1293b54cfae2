/*
 * Packs piece indexes into a DataObject under a custom format for drag and drop and reads them
 * back, giving an empty array when the data is null or lacks that format.
 */
namespace DRARIRA.Jigsaw.App.Board;

internal static class PieceDragData
{
    private const string Format = "DRARIRA.Jigsaw.PieceIndexes";

    public static DataObject Create(IEnumerable<int> indexes)
    {
        var data = new DataObject();
        data.SetData(Format, indexes.ToArray());
        return data;
    }

    public static int[] GetIndexes(IDataObject? data) =>
        data?.GetDataPresent(Format) == true && data.GetData(Format) is int[] indexes
            ? indexes
            : Array.Empty<int>();
}
