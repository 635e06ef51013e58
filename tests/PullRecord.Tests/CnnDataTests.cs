/*
 * Integration tests for Cnn_Data, run against the database named by Cnn's connection string. Most
 * tests build a fresh dbo table through Table and fill it with Rows, via BulkInsert or
 * InsertSingleTable, and several read it back in Id order through Ids. They cover several result
 * sets in one batch, both forms of GetSchemaData, rows-affected counts with parameters, and
 * procedures given a null parameter. They also check that BulkInsert copies columns by position,
 * and that InsertSingleTable commits all rows or rolls all of them back.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Xunit;

namespace PullRecord.Tests
{
    public class CnnDataTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own Cnn_Data.
        /// </summary>
        private readonly Cnn_Data data = new Cnn_Data(Cnn.MySQLContionString);

        /// <summary>
        /// 建一张测试表：Id 主键，Name 文本，At 时间
        /// </summary>
        private string Table(string name)
        {
            // The table is dropped first so that a rerun starts empty; the Id primary key is what
            // makes the duplicate-id cases below fail.
            data.Execute($"DROP TABLE IF EXISTS {name}; CREATE TABLE dbo.{name} (Id int PRIMARY KEY, Name nvarchar(50), At datetime)");
            return name;
        }

        private static DataTable Rows(params int[] ids)
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("At", typeof(DateTime));
            foreach (int id in ids)
                dt.Rows.Add(id, "名" + id, new DateTime(2026, 12, 1, 8, 30, 0));
            return dt;
        }

        private int[] Ids(string table)
        {
            // ORDER BY lets the tests compare whole arrays; the cast assumes Id comes back as an
            // int.
            DataTable t = data.GetDataSet($"SELECT Id FROM {table} ORDER BY Id").Tables[0];
            var ids = new int[t.Rows.Count];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = (int)t.Rows[i]["Id"];
            return ids;
        }

        [Fact]
        public void GetDataSetReturnsEveryResultSet()
        {
            // Two statements in one batch give two tables: the first holds Ids 1 and 2 from the
            // UNION, the second holds the single name.
            DataSet ds = data.GetDataSet("SELECT 1 AS Id UNION ALL SELECT 2; SELECT N'甲' AS Name");
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal(new object[] { 1, 2 }, new object[] { ds.Tables[0].Rows[0]["Id"], ds.Tables[0].Rows[1]["Id"] });
            Assert.Equal("甲", ds.Tables[1].Rows[0]["Name"]);
        }

        [Fact]
        public void GetSchemaDataEvaluatesSelectList()
        {
            // With a single argument the text is used as a select list with no table; 2 * 21 must
            // come back as 42, and Convert allows for whatever integer type the server returns.
            DataTable t = data.GetSchemaData("2 * 21 AS Answer, N'abc' AS Text");
            Assert.Equal(42, Convert.ToInt32(t.Rows[0]["Answer"]));
            Assert.Equal("abc", t.Rows[0]["Text"]);
        }

        [Fact]
        public void GetSchemaDataReadsTableStructureWithoutRows()
        {
            string table = Table("SchemaOnly");
            data.BulkInsert(Rows(1, 2), table);
            // The two-argument form must return only the listed columns, in that order and with
            // their types, but no rows, even though two rows exist.
            DataTable t = data.GetSchemaData(table, "Id, Name");
            Assert.Equal(new[] { "Id", "Name" }, new[] { t.Columns[0].ColumnName, t.Columns[1].ColumnName });
            Assert.Equal(typeof(int), t.Columns["Id"].DataType);
            Assert.Empty(t.Rows.Cast<DataRow>());
        }

        [Fact]
        public void ExecuteReturnsRowsAffected()
        {
            string table = Table("Statements");
            Assert.Equal(2, data.Execute($"INSERT INTO {table} (Id, Name) VALUES (1, N'a'), (2, N'b')"));
            Assert.Equal(1, data.Execute($"UPDATE {table} SET Name = @name, At = @at WHERE Id = @id", new[]
            {
                new SqlParameter("@name", "改"), new SqlParameter("@at", new DateTime(2026, 1, 2, 3, 4, 5)), new SqlParameter("@id", 2)
            }));
            DataRow row = data.GetDataSet($"SELECT Name, At FROM {table} WHERE Id = 2").Tables[0].Rows[0];
            Assert.Equal("改", row["Name"]);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), row["At"]);
            // A second row with Id 1 breaks the primary key, and Execute lets the SqlException
            // through instead of returning a count.
            Assert.Throws<SqlException>(() => data.Execute($"INSERT INTO {table} (Id) VALUES (1)"));
        }

        [Fact]
        public void RunProcedureFillsNamedTableAndSendsNullAsDbNull()
        {
            data.Execute("DROP PROCEDURE IF EXISTS EchoPair; CREATE PROCEDURE EchoPair(IN a INT, IN b VARCHAR(20)) SELECT a AS A, COALESCE(b, 'null') AS B UNION ALL SELECT a + 1, 'next'");
            // Parameter b is null; the procedure turns a NULL b into the text 'null', so B reading
            // "null" shows the value arrived as NULL; the third argument names the filled table,
            // and the second row's A is 7 + 1 = 8.
            DataSet ds = data.RunProcedure("EchoPair", new IDataParameter[] { new SqlParameter("@a", 7), new SqlParameter("@b", null) }, "Pairs");
            DataTable t = ds.Tables["Pairs"];
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("null", t.Rows[0]["B"]);
            Assert.Equal(8, Convert.ToInt32(t.Rows[1]["A"]));
        }

        [Fact]
        public void BulkInsertCopiesRowsByPosition()
        {
            string table = Table("Bulk");
            DataTable dt = Rows(1, 2);
            // With the second column renamed, Name is still filled, which shows that columns are
            // matched by position, not by name.
            dt.Columns[1].ColumnName = "OtherName";
            data.BulkInsert(dt, table);
            DataTable t = data.GetDataSet($"SELECT Id, Name, At FROM {table} ORDER BY Id").Tables[0];
            Assert.Equal(new[] { "名1", "名2" }, new[] { t.Rows[0]["Name"], t.Rows[1]["Name"] });
            Assert.Equal(new DateTime(2026, 12, 1, 8, 30, 0), t.Rows[1]["At"]);
        }

        [Fact]
        public void InsertSingleTableCommitsOrRollsBackAll()
        {
            string table = Table("Tran");
            ExecResult ok = data.InsertSingleTable(Rows(1, 2), table);
            Assert.True(ok.result);
            Assert.Equal(new[] { 1, 2 }, Ids(table));

            // Rows(3, 1) holds a new Id 3 and a duplicate Id 1; the call must report failure with
            // the text of the SqlException in data, and Id 3 must be gone too, so the whole insert
            // was rolled back.
            ExecResult failed = data.InsertSingleTable(Rows(3, 1), table);
            Assert.False(failed.result);
            Assert.Equal("程序异常!", failed.msg);
            Assert.Contains("SqlException", (string)failed.data);
            Assert.Equal(new[] { 1, 2 }, Ids(table));

            // An empty table and a nonexistent target give a false result with no message and no
            // exception.
            ExecResult empty = data.InsertSingleTable(Rows(), "NoSuchTable");
            Assert.False(empty.result);
            Assert.Null(empty.msg);
        }

        [Fact]
        public void InsertSingleTableWithSqlReplacesInOneTransaction()
        {
            string table = Table("Replaced");
            data.BulkInsert(Rows(1, 2), table);
            // The extra SQL, here a DELETE, runs before the insert, so the old rows 1 and 2 are
            // replaced by 3 and 4.
            Assert.True(data.InsertSingleTable(Rows(3, 4), table, $"DELETE FROM {table}").result);
            Assert.Equal(new[] { 3, 4 }, Ids(table));

            // Unlike the overload without SQL, a duplicate inside the new rows makes this overload
            // throw, and the DELETE is undone as well, so 3 and 4 remain.
            Assert.Throws<SqlException>(() => data.InsertSingleTable(Rows(5, 5), table, $"DELETE FROM {table}"));
            Assert.Equal(new[] { 3, 4 }, Ids(table));
        }
    }
}
