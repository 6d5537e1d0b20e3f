using System.IO;
using KKMLib.Logic;
using Xunit;

namespace KKMAgent.Tests
{
    public class CheckUniqControlTests
    {
        [Fact]
        public void RegisteredCodes_AreDuplicatesAfterInit_NullIsNeverRegistered()
        {
            var file = Path.GetTempFileName();
            var control = new CheckUniqControl(file);
            control.Init();
            control.Register("A-1");
            control.Register(null);

            var restarted = new CheckUniqControl(file);
            restarted.Init();
            Assert.True(restarted.IsDuplicate("A-1"));
            Assert.False(restarted.IsDuplicate("A-2"));
            Assert.False(restarted.IsDuplicate(null));
            Assert.Single(File.ReadAllLines(file));
        }
    }
}
