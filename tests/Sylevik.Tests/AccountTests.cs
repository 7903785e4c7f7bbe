using System;
using System.Collections.Generic;
using System.IO;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class AccountTests
    {
        [Fact]
        public void DeviceIdStepsStartWithSmbiosAndGiveOneStableId()
        {
            var lines = new List<string>();
            Action<string> before = DeviceId.StepSink;
            DeviceId.StepSink = lines.Add;
            try
            {
                string first = DeviceId.Gather();
                string second = DeviceId.Gather();
                Assert.Equal(DeviceId.StepLine("smbios"), lines[0]);
                Assert.Equal(first, second);
                Assert.True(first == null || DeviceId.IsUsable(first));
                Assert.StartsWith("sources=", DeviceId.LastGatherReport);
            }
            finally
            {
                DeviceId.StepSink = before;
            }
            Assert.False(DeviceId.IsUsable("short"));
            Assert.False(DeviceId.IsUsable("has a space in it here"));
            Assert.Equal(64, DeviceId.Hash("x").Length);
        }

        [Fact]
        public void TokenStoreKeepsTheTokenProtectedUntilDeleted()
        {
            string path = Path.Combine(Path.GetTempPath(), "sylevik-token-" + Guid.NewGuid().ToString("N") + ".bin");
            var store = new DpapiStore(path);
            try
            {
                Assert.Null(store.Load());
                store.Save("tok-secret");
                Assert.DoesNotContain("tok-secret", File.ReadAllText(path));
                Assert.Equal("tok-secret", new DpapiStore(path).Load());
                store.Save("tok-2");
                Assert.Equal("tok-2", store.Load());
                store.Delete();
                Assert.Null(store.Load());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
