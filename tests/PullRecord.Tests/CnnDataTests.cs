using System.Data;
using Xunit;

namespace PullRecord.Tests
{
    public class CnnDataTests
    {
        private readonly Cnn_Data data = new Cnn_Data(Cnn.MySQLContionString);

        [Fact]
        public void GetDataSetReturnsEveryResultSet()
        {
            DataSet ds = data.GetDataSet("SELECT 1 AS Id UNION ALL SELECT 2; SELECT N'甲' AS Name");
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal(new object[] { 1, 2 }, new object[] { ds.Tables[0].Rows[0]["Id"], ds.Tables[0].Rows[1]["Id"] });
            Assert.Equal("甲", ds.Tables[1].Rows[0]["Name"]);
        }
    }
}
