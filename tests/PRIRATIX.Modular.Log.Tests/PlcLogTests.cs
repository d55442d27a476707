using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PRIRATIX.Modular.Log.Tests
{
    public class PlcLogTests
    {
        [Fact]
        public void PlcLogHelperKeepsARingOfTenChangesPerTag()
        {
            var dir = Path.Combine(Directory.CreateTempSubdirectory("plc").FullName, "plc");
            var helper = new PlcLogHelper(dir);
            Assert.Equal(Path.Combine(dir, "dev1.db"), helper.InitPlcLog("dev1", new List<string> { "a", "b" }));
            Assert.Equal(20, helper.GetLog("dev1").Count);

            for (int i = 1; i <= 11; i++)
            {
                helper.AddLog("dev1", "a", (i - 1).ToString(), i.ToString());
            }
            var ring = helper.GetLog("dev1").Where(x => x.tag_id == "a").ToList();
            Assert.Equal(("10", "11", 1), (ring[0].old_value, ring[0].new_value, ring[0].flag));
            Assert.Equal(("9", "10", 0), (ring[9].old_value, ring[9].new_value, ring[9].flag));
            Assert.Equal(new[] { "11", "2", "3", "4", "5", "6", "7", "8", "9", "10" }, ring.Select(x => x.new_value));
            Assert.InRange(ring[0].timespan, 0, 5);

            helper.InitPlcLog("dev1", new List<string> { "a" });
            Assert.Equal(new[] { "a" }, helper.GetLog("dev1").Select(x => x.tag_id).Distinct());
        }
    }
}
