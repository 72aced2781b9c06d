/*
 * Checks that HandleList maps names to values, returns -1 for absent names, and keeps the
 * remaining entries reachable after deleting the first, a middle, the last or an absent entry.
 */
using Xunit;

namespace ComInterfaceForLorbenor.Tests
{
    public class HandleListTests
    {
        [Fact]
        public void LooksUpAppendedHandlesAndDeletesHeadMiddleTailAndMissing()
        {
            HandleList list = new HandleList();
            // An empty list must already answer -1, so lookup cannot depend on any entry existing.
            Assert.Equal(-1, list.GetNodeValue("COM1"));
            list.Append("COM1", 11);
            list.Append("COM2", 12);
            list.Append("COM3", 13);
            list.Append("COM4", 14);
            Assert.Equal(11, list.GetNodeValue("COM1"));
            Assert.Equal(13, list.GetNodeValue("COM3"));
            Assert.Equal(14, list.GetNodeValue("COM4"));
            Assert.Equal(-1, list.GetNodeValue("COM9"));

            // COM1 was appended first, so this removes the front entry.
            list.Delete("COM1");
            Assert.Equal(-1, list.GetNodeValue("COM1"));
            Assert.Equal(12, list.GetNodeValue("COM2"));
            Assert.Equal(14, list.GetNodeValue("COM4"));

            // With COM1 gone, COM3 sits between COM2 and COM4.
            list.Delete("COM3");
            Assert.Equal(-1, list.GetNodeValue("COM3"));
            Assert.Equal(12, list.GetNodeValue("COM2"));
            Assert.Equal(14, list.GetNodeValue("COM4"));

            list.Delete("COM4");
            Assert.Equal(-1, list.GetNodeValue("COM4"));
            Assert.Equal(12, list.GetNodeValue("COM2"));

            // Deleting an absent name must change nothing and must not throw.
            list.Delete("COM9");
            Assert.Equal(12, list.GetNodeValue("COM2"));

            // Appending after the last entry was deleted must still work, leaving only COM2 and
            // COM5.
            list.Append("COM5", 15);
            Assert.Equal(12, list.GetNodeValue("COM2"));
            Assert.Equal(15, list.GetNodeValue("COM5"));
            Assert.Equal(-1, list.GetNodeValue("COM4"));
        }
    }
}
