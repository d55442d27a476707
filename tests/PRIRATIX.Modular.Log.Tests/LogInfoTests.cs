/*
 * Tests LogInfo's collecting and flushing. One test checks that tags are kept once each in
 * first-seen order, that a repeated data key keeps its last value, and that steps are numbered and
 * timed in the message. The other checks that flushed steps are handed to the handler as new
 * LogInfo objects.
 */
using System.Collections.Generic;
using Xunit;

namespace PRIRATIX.Modular.Log.Tests
{
    public class LogInfoTests
    {
        [Fact]
        public void CollectsTagsDataAndNumberedSteps()
        {
            var info = new LogInfo("picking", "Order", "Pick", "op1", "L1");
            info.AddTag("a");
            info.AddTag("b");
            // Adding "a" again leaves the tags as "a,b", so a duplicate tag is dropped and does
            // not move.
            info.AddTag("a");
            info.AddData("qty", 1);
            // The second value for "qty" replaces the first, which is why the JSON holds 2.
            info.AddData("qty", 2);
            info.AddStep("first", false);
            info.AddStep("second", 0.5);
            info.End();

            Assert.Equal("a,b", info.GetTags());
            Assert.Equal("{ \"qty\" : 2 }", info.GetDatas());
            // Each step appears on its own line as a tab, its bracketed number and a bracketed
            // part, then a tab and the step text.
            Assert.StartsWith("picking\r\n\t[1][", info.GetMessage());
            Assert.Contains("]\tfirst\r\n\t[2][", info.GetMessage());
            Assert.True(info.Steps[0].Seconds > 0);
            Assert.True(info.Timespan > 0);
        }

        [Fact]
        public void AddStepWithFlushHandsANewLogInfoToTheHandler()
        {
            var flushed = new List<LogInfo>();
            var info = new LogInfo("picking", "Order", logicNo: "L1") { handler = flushed.Add };
            info.AddStep("first", flush: true);
            // Only the two flushed steps reach the handler. Each one carries the step text as
            // Message, the parent's title and logic number, and the seconds passed in as Timespan
            // (2.5 here).
            info.AddStep("second", 2.5, true);
            info.AddStep("quiet", false);

            Assert.Equal(2, flushed.Count);
            Assert.Equal(("first", "Order", "L1"), (flushed[0].Message, flushed[0].Title, flushed[0].LogicNo));
            Assert.Equal(("second", "L1", 2.5), (flushed[1].Message, flushed[1].LogicNo, flushed[1].Timespan));
        }
    }
}
