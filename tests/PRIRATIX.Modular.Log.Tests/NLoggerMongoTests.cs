/*
 * Runs NLogger against a local MongoDB server and checks the indexes it creates in the per-level
 * collections of the "Logs" database. Every level gets a compound time/title/logic index. Only the
 * listed levels get a TTL index, which is dropped or rebuilt when a later NLogger lists other
 * levels or another number of days.
 */
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace PRIRATIX.Modular.Log.Tests
{
    public class NLoggerMongoTests
    {
        [Fact]
        public void InitSetsTheIndexesAndRenewsTheTtlIndexOnlyForTheListedLevels()
        {
            var server = new MongoServer(0);
            server.Start();
            string connStr = "mongodb://127.0.0.1:" + server.Port;
            var db = new MongoClient(connStr).GetDatabase("Logs");
            // Lists each index name, with ":" and its expireAfterSeconds appended when the index
            // has a TTL.
            string Indexes(string collection) => string.Join(",", db.GetCollection<BsonDocument>(collection).Indexes.List().ToList()
                .Select(x => x["name"] + (x.Contains("expireAfterSeconds") ? ":" + x["expireAfterSeconds"] : "")));

            // 7 days becomes 604800 seconds (7 × 86400), set only on DEBUG and INFO.
            new NLogger("wcs", 7, "DEBUG,INFO", true, connStr, "Logs");
            Assert.Equal("_id_,UTC_TIME_IDX:604800,TIME_TITLE_LOGIC_IDX", Indexes("DEBUG"));
            Assert.Equal("_id_,UTC_TIME_IDX:604800,TIME_TITLE_LOGIC_IDX", Indexes("INFO"));
            Assert.Equal("_id_,TIME_TITLE_LOGIC_IDX", Indexes("WARN"));
            Assert.Equal("_id_,TIME_TITLE_LOGIC_IDX", Indexes("ERROR"));

            // With 3 days and only INFO listed, DEBUG loses its TTL index. INFO's is recreated at
            // 259200 seconds (3 × 86400) and so moves to the end of the list.
            new NLogger("wcs", 3, "INFO", true, connStr, "Logs");
            Assert.Equal("_id_,TIME_TITLE_LOGIC_IDX", Indexes("DEBUG"));
            Assert.Equal("_id_,TIME_TITLE_LOGIC_IDX,UTC_TIME_IDX:259200", Indexes("INFO"));
            // The compound index is keyed on LOCAL_TIME, TITLE, LOGIC_NO in that order, all
            // ascending.
            var keys = db.GetCollection<BsonDocument>("ERROR").Indexes.List().ToList().Last()["key"];
            Assert.Equal(new BsonDocument { { "LOCAL_TIME", 1 }, { "TITLE", 1 }, { "LOGIC_NO", 1 } }, keys);
        }
    }
}
