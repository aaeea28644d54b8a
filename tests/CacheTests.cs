using System.Threading;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.MediaService;
using TWS_Constants;
using Xunit;

namespace MediaService.Tests
{
    public class CacheTests
    {
        [Fact]
        public void EventQueueReplaysRecentEventsToANewSessionAndDropsThemAfterOneSecond()
        {
            var queue = new EventQueue<CGenericMediaDeviceEvent>("test", "dev-q");
            queue.Register("dev-q", "s1");
            queue.EnQueueEvents("dev-q", new CGenericMediaDeviceEvent(EGenericVoiceEvent.PlaybackCompleted, "a.wav"));

            Assert.Equal(1, queue.Count("dev-q", "s1"));
            queue.Register("dev-q", "s2");
            Assert.Equal("a.wav", queue.DeQueueEvents("dev-q", "s2")._fileName);

            Thread.Sleep(1300);
            queue.Register("dev-q", "s3");
            Assert.Equal(0, queue.Count("dev-q", "s3"));
            Assert.Equal(1, queue.Count("dev-q", "s1"));
        }
    }
}
