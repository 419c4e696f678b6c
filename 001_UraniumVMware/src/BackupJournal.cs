/*
 * Keeps a backup journal as a DataSet of two tables that is written to and read from XML. A writer
 * builds the schema with the table-name constructor, adds a header row with SetHeader and one row
 * per file with AddEntry, then calls Save. A reader uses the parameterless constructor, calls
 * Load, and then queries the header at table index 0 and the entries at table index 1. Every
 * getter reads by these positions, so the header table must come first and must hold at least one
 * row.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using CommonLogic.Components;
using CommonLogic.Const;

public sealed partial class BackupJournal
{

    #region Variables
    /// <summary>
    /// Holds both tables, and every method reaches them by table index, not by name.
    /// </summary>
    private DataSet journalData;
    #endregion Variables


    #region Constructor/Destructor
    public BackupJournal(string tableName)
    {
        this.journalData = null;
        this.journalData = new DataSet();
        this.journalData.DataSetName = StringTable.ni(-651286686);

        // Added before the entries table so that it lands at index 0. SetHeader fills its four
        // columns by position, so their order must match the values written there.
        this.journalData.Tables.Add(tableName + StringTable.ni(-651286706));
        this.journalData.Tables[tableName + StringTable.ni(-651286706)].Columns.Add(StringTable.ni(-651286718));
        this.journalData.Tables[tableName + StringTable.ni(-651286706)].Columns.Add(StringTable.ni(-651286729));
        this.journalData.Tables[tableName + StringTable.ni(-651286706)].Columns.Add(StringTable.ni(-651286752));
        this.journalData.Tables[tableName + StringTable.ni(-651286706)].Columns.Add(StringTable.ni(-651286767));

        // The entries table sits at index 1 and is named exactly tableName, which is what
        // GetTableName returns. AddEntry fills its four columns by position.
        this.journalData.Tables.Add(tableName);
        this.journalData.Tables[tableName].Columns.Add(StringTable.ni(-651286780));
        this.journalData.Tables[tableName].Columns.Add(StringTable.ni(-651286793));
        this.journalData.Tables[tableName].Columns.Add(StringTable.ni(-651286809));
        this.journalData.Tables[tableName].Columns.Add(StringTable.ni(-651286828));
    }
    public BackupJournal()
    {
        this.journalData = null;
        this.journalData = new DataSet();
    }
    #endregion Constructor/Destructor


    #region Public methods
    /// <summary>
    /// With the parameterless constructor, the tables and columns come from the file itself, so the
    /// later index lookups depend on the table order in the file.
    /// </summary>
    public void Load(string path)
    {
        this.journalData.ReadXml(path);
    }
    public bool IsHeaderFlagSet()
    {
        // A header table with only two columns has no flag column, so the flag is reported as
        // unset instead of failing on the column lookup. Otherwise the third column of row 0,
        // which SetHeader fills from flag.ToString(), is compared as a case-sensitive string with
        // a fixed constant.
        if (this.journalData.Tables[0].Columns.Count == 2)
        {
            return false;
        }
        else
        if (Operators.ConditionalCompareObjectEqual(this.journalData.Tables[0].Rows[0][StringTable.ni(-651286752)], StringTable.ni(-651286837), false))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    public string GetTableName()
    {
        // Index 1 is the entries table, so after the table-name constructor this returns
        // tableName.
        return this.journalData.Tables[1].TableName;
    }
    public string GetHeaderFirstValue()
    {
        // Reads the first header row, and throws if the header table has no rows.
        return Conversions.ToString(this.journalData.Tables[0].Rows[0][StringTable.ni(-651286718)]);
    }
    public string GetHeaderSecondValue()
    {
        return Conversions.ToString(this.journalData.Tables[0].Rows[0][StringTable.ni(-651286729)]);
    }
    public ItemList GetItems(string prefix)
    {
        ItemList functionReturnValue = default(ItemList);
        functionReturnValue = new ItemList();
        // Rows are visited in table order, and a later matching row overwrites Title, so the last
        // match wins.
        foreach (DataRow row in this.journalData.Tables[1].Rows)
        {
            try
            {
                // & does not short-circuit, so both column reads run on every row. Title is taken
                // from the fourth column only when the first column ends with one suffix and the
                // fourth column is not null.
                if (row[StringTable.ni(-651286780)].ToString().EndsWith(StringTable.ni(-651286850)) & !(row[StringTable.ni(-651286828)] is DBNull))
                {
                    functionReturnValue.Title = row[StringTable.ni(-651286828)].ToString();
                }
                // Rows whose lowercased first column ends with either of two suffixes are left out
                // of Items. Every other row is added with an empty second value.
                if (!row[StringTable.ni(-651286780)].ToString().ToLowerInvariant().EndsWith(StringTable.ni(-651286859)) & !row[StringTable.ni(-651286780)].ToString().ToLowerInvariant().EndsWith(StringTable.ni(-651285924)))
                {
                    if (row[StringTable.ni(-651286780)].ToString().EndsWith(StringTable.ni(-651286604)))
                    {
                        // An empty prefix leaves the name as it is. Otherwise the prefix and a
                        // separator constant are put in front of the name.
                        functionReturnValue.Items.Add(new StringPair(Conversions.ToString(Operators.ConcatenateObject(Interaction.IIf(Operators.CompareString(prefix, string.Empty, false) == 0, string.Empty, prefix + StringTable.ni(-651281333)), row[StringTable.ni(-651286780)])), string.Empty));
                    }
                    else
                    {
                        functionReturnValue.Items.Add(new StringPair(Conversions.ToString(Operators.ConcatenateObject(Interaction.IIf(Operators.CompareString(prefix, string.Empty, false) == 0, string.Empty, prefix + StringTable.ni(-651281333)), row[StringTable.ni(-651286780)])), string.Empty));
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // When a row throws above, it is still added if it passes the same suffix filter,
                // but with a different separator constant. This lets the loop go on to the next
                // row.
                if (!row[StringTable.ni(-651286780)].ToString().ToLowerInvariant().EndsWith(StringTable.ni(-651286859)) & !row[StringTable.ni(-651286780)].ToString().ToLowerInvariant().EndsWith(StringTable.ni(-651285924)))
                {
                    functionReturnValue.Items.Add(new StringPair(Conversions.ToString(Operators.ConcatenateObject(Interaction.IIf(Operators.CompareString(prefix, string.Empty, false) == 0, string.Empty, prefix + StringTable.ni(-651283197)), row[StringTable.ni(-651286780)])), string.Empty));
                }
                ProjectData.ClearProjectError();
            }
        }
        return functionReturnValue;
    }
    public string FindMarkedEntry()
    {
        // Returns the first entry whose first column ends with a marker suffix. Returns an empty
        // string when no row matches, including when the table has no rows.
        foreach (DataRow row in this.journalData.Tables[1].Rows)
        {
            if (row[StringTable.ni(-651286780)].ToString().EndsWith(StringTable.ni(-651288330)))
            {
                return row[StringTable.ni(-651286780)].ToString();
            }
        }
        return string.Empty;
    }
    public long GetTimestamp()
    {
        long functionReturnValue = 0;
        try
        {
            // SetHeader writes DateTime.Now.Ticks as text into the fourth header column. A missing
            // row, a null value or non-numeric text each throws, and the catch turns that into 0.
            functionReturnValue = System.Convert.ToInt64(RuntimeHelpers.GetObjectValue(this.journalData.Tables[0].Rows[0][StringTable.ni(-651286767)]));
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            functionReturnValue = 0;
            ProjectData.ClearProjectError();
        }
        return functionReturnValue;
    }
    public void SetHeader(string firstValue, string secondValue, bool flag)
    {
        // Values go in by position: first value, second value, flag text, then the current local
        // time in ticks, which GetTimestamp parses back. Each call adds another row, but the
        // readers only look at row 0.
        this.journalData.Tables[0].Rows.Add(new string[] { firstValue, secondValue, flag.ToString(), DateTime.Now.Ticks.ToString() });
    }
    public void AddEntry(string path, string value)
    {
        Logger.message(StringTable.ni(-651286873) + path + StringTable.ni(-651286911) + (value), ServiceEvent.Info, string.Empty);
        // The start is one past the first marker, and the length is the index of the last other
        // marker minus one. For example, markers at 0 and 10 give characters 1 to 9. A missing
        // second marker makes the length negative, and Substring throws.
        string datastore = path.Substring(path.IndexOf(StringTable.ni(-651286939)) + 1, path.LastIndexOf(StringTable.ni(-651287958)) - 1);
        string fileName = default;
        string hash = default;
        // If the separator is present, the name follows its last occurrence and the hash covers
        // everything before it. Otherwise the name starts two characters after the last marker,
        // and the hash covers the path up to and including that marker.
        if (path.Contains(StringTable.ni(-651283197)))
        {
            fileName = path.Substring(path.LastIndexOf(StringTable.ni(-651283197)) + 1);
            hash = HashHelper.EncryptMD5standardAlberto(path.Substring(0, path.LastIndexOf(StringTable.ni(-651283197))), false);
        }
        else
        {
            fileName = path.Substring(path.LastIndexOf(StringTable.ni(-651287958)) + 2);
            hash = HashHelper.EncryptMD5standardAlberto(path.Substring(0, path.LastIndexOf(StringTable.ni(-651287958)) + 1), false);
        }
        // Values go in by position: name, datastore text, value, hash.
        this.journalData.Tables[1].Rows.Add(new string[] { fileName, datastore, value, hash });
    }
    public void Save(string path)
    {
        this.journalData.WriteXml(path);
    }
    #endregion Public methods
}
