// Replacement for the package ExcelDataReader.DataSet (not served here): the one member the project calls,
// AsDataSet(), which reads every sheet of the workbook into a DataTable of the same name (a column per field, a row per row).
using System.Data;

namespace ExcelDataReader;

public static class ExcelDataReaderExtensions
{
	public static DataSet AsDataSet(this IExcelDataReader reader)
	{
		var result = new DataSet();
		do
		{
			var table = result.Tables.Add(reader.Name ?? $"Sheet{result.Tables.Count + 1}");
			while (reader.Read())
			{
				while (table.Columns.Count < reader.FieldCount)
					table.Columns.Add($"Column{table.Columns.Count}", typeof(object));

				var row = table.NewRow();
				for (int i = 0; i < reader.FieldCount; i++)
					row[i] = reader.GetValue(i) ?? DBNull.Value;
				table.Rows.Add(row);
			}
		}
		while (reader.NextResult());
		return result;
	}
}
