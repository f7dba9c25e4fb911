using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ReaderStandIn;
using Xunit;

namespace AlienLibrary.Tests
{
    /// <summary>
    /// The polling thread and the calls that steer it, with a form's method taking the tags from
    /// the stand-in reader every 100 ms (timeInterval of App.config).
    /// </summary>
    public class PollingTests : IDisposable
    {
        private AlienInterface mAlien = new AlienInterface();
        private TagForm mForm = TagForm.Open();
        private StandInReader mStandIn;
        private int _port = ConnectTests.FreePort();

        public void Dispose()
        {
            mAlien.Dispose();
            if (mStandIn != null)
            {
                mStandIn.Stop();
            }
            mForm.CloseOnItsThread();
        }

        private void Connect(params String[] tags)
        {
            mStandIn = new StandInReader(_port, tags);
            mStandIn.Start();
            mAlien.onGetRFIDTags += mForm.OnTags;
            Assert.True(mAlien.Alien_connection("127.0.0.1", _port.ToString()));
        }

        private static List<String> IDs(List<Alien_RFID_Tag> tags)
        {
            return tags.ConvertAll(tag => tag.TagID);
        }

        [Fact]
        public void TagsOfTheAntennaSequenceArriveOnTheFormsThread()
        {
            Connect("E2003411B8020113@0", "30083412C7A09A01@1", "5555@2");
            List<Alien_RFID_Tag> tags = mForm.Next();
            // With the antenna sequence "0,1" of App.config, the tag on antenna 2 is not seen, and
            // the other two come in the order they were given.
            Assert.Equal(new[] { "E2003411B8020113", "30083412C7A09A01" }, IDs(tags));
            Assert.Equal(new[] { 0, 1 }, tags.ConvertAll(tag => tag.Antenna));
            Assert.Equal(1, tags[0].ReadCount);
            // Each poll is one more report, so the first list counts 1 and the next counts 2.
            Assert.Equal(2, mForm.Next()[0].ReadCount);
            Assert.True(mForm.OnOwnThread);
        }

        [Fact]
        public void TagsReachAHandlerThatIsNoControlsMethod()
        {
            BlockingCollection<List<Alien_RFID_Tag>> lists = new BlockingCollection<List<Alien_RFID_Tag>>();
            mAlien.onGetRFIDTags += lists.Add;
            mStandIn = new StandInReader(_port, new[] { "1234@0" });
            mStandIn.Start();
            Assert.True(mAlien.Alien_connection("127.0.0.1", _port.ToString()));
            List<Alien_RFID_Tag> tags;
            // Two lists are taken, and a ReadCount of 2 on the second shows that both polls
            // reached the plain collection method.
            Assert.True(lists.TryTake(out tags, 3000));
            Assert.True(lists.TryTake(out tags, 3000));
            Assert.Equal(2, tags[0].ReadCount);
        }

        [Fact]
        public void TheAntennaSequenceOfTheConfigIsUsed()
        {
            // This test's App.config holds "0,1"; the domain reads Sequence0.config, which holds "0".
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ConfigurationFile = Path.Combine(setup.ApplicationBase, "Sequence0.config");
            AppDomain domain = AppDomain.CreateDomain("antennaSequence 0", null, setup);
            domain.DoCallBack(PollOnce);
            // The IDs come back through the domain's data as a string array.
            Assert.Equal(new[] { "1234" }, (String[])domain.GetData("IDs"));
            AppDomain.Unload(domain);
        }

        private static void PollOnce()
        {
            // Running in the other domain, a new instance builds its own form, port and
            // AlienInterface, which read that domain's config file.
            PollingTests test = new PollingTests();
            test.Connect("1234@0", "5678@1");
            AppDomain.CurrentDomain.SetData("IDs", IDs(test.mForm.Next()).ToArray());
            test.Dispose();
        }

        [Fact]
        public void PowerZeroHidesAnAntennasTagsAndAnEmptyFieldCallsNoHandler()
        {
            Connect("1234@0", "5678@1");
            // 101 is refused, since power goes from 0 to 100.
            Assert.False(mAlien.setOutPower(101));
            Assert.True(mAlien.setPower(0));
            // After setPower(0), only the tag on antenna 1 is reported.
            Assert.Equal(new[] { "5678" }, IDs(mForm.Fresh()));
            Assert.True(mAlien.setOutPower(0));
            // With both antennas at power 0 the field is empty, and no list comes within 500 ms,
            // five polling intervals.
            Assert.Null(mForm.Fresh(500));
        }

        [Fact]
        public void StopTimeListenerHoldsThePollsUntilStartTimeListener()
        {
            int stopFailed = 0;
            int startFailed = 0;
            mAlien.onStopListenerFailed += () => stopFailed++;
            mAlien.onStartListenerFailed += () => startFailed++;
            // Before any connection, stopTimeListener fails and raises onStopListenerFailed once.
            Assert.False(mAlien.stopTimeListener());
            Assert.Equal(1, stopFailed);
            Assert.False(mAlien.setTimerInterval(50));
            Connect("1234@0");
            // startTimeListener fails while the polling already runs.
            Assert.False(mAlien.startTimeListener(100));
            Assert.Equal(1, startFailed);

            int lastCount = mForm.Next()[0].ReadCount;
            Assert.True(mAlien.stopTimeListener());
            // The sleep lets a poll already under way finish, and the loop drains what it queued,
            // keeping the last ReadCount.
            Thread.Sleep(150);
            List<Alien_RFID_Tag> tags;
            while ((tags = mForm.Next(0)) != null)
            {
                lastCount = tags[0].ReadCount;
            }
            Assert.Null(mForm.Next(500));
            Assert.True(mAlien.startTimeListener(100));
            // The reader counts every report, so no TagList reached it while stopped.
            Assert.Equal(lastCount + 1, mForm.Next()[0].ReadCount);
        }

        [Fact]
        public void WriteRFIDTagProgramsTheOneTagSeen()
        {
            Exception failure = null;
            mAlien.onWriteRFIDTagFailed += e => failure = e;
            Connect("1234@0", "5678@1");
            Assert.False(mAlien.WriteRFIDTag("ABCDE"));
            Assert.Contains("2 tags", failure.Message);
            // This leaves only tag 1234 on antenna 0 in the field.
            Assert.True(mAlien.setOutPower(0));
            Assert.False(mAlien.WriteRFIDTag(""));
            Assert.True(mAlien.WriteRFIDTag("ABCDE"));
            // The one tag seen now reports the new ID.
            Assert.Equal(new[] { "ABCDE" }, IDs(mForm.Fresh()));
        }

        [Fact]
        public void PollingReportsTheDropAndReconnects()
        {
            Exception failure = null;
            ManualResetEvent failed = new ManualResetEvent(false);
            mAlien.onGetRFIDTagsFailed += e => { failure = e; failed.Set(); };
            Connect("1234@0");
            Assert.NotNull(mForm.Next());
            mStandIn.Stop();
            Assert.True(failed.WaitOne(3000));
            Assert.Contains("closed", failure.Message);
            mStandIn = new StandInReader(_port, new[] { "5678@0" });
            mStandIn.Start();
            Assert.Equal(new[] { "5678" }, IDs(mForm.Fresh()));
        }

        [Fact]
        public void DisconnectAndDisposeEndThePolling()
        {
            int disconnected = 0;
            ManualResetEvent failed = new ManualResetEvent(false);
            mAlien.onClientDisconnectSuccess += () => disconnected++;
            mAlien.onGetRFIDTagsFailed += e => failed.Set();
            Connect("1234@0");
            Assert.NotNull(mForm.Next());
            Assert.True(mAlien.Alien_disconnect());
            Assert.Equal(1, disconnected);
            // After Alien_disconnect no list comes within 500 ms.
            Assert.Null(mForm.Fresh(500));

            Assert.True(mAlien.Alien_connection("127.0.0.1", _port.ToString()));
            Assert.NotNull(mForm.Next());
            // Disconnected while the reader is down, the polling does not come back with it.
            failed.Reset();
            mStandIn.Stop();
            Assert.True(failed.WaitOne(3000));
            Assert.True(mAlien.Alien_disconnect());
            mStandIn = new StandInReader(_port, new[] { "1234@0" });
            mStandIn.Start();
            // No list comes within 1000 ms, ten intervals, although a reader listens again on the
            // same port.
            Assert.Null(mForm.Fresh(1000));

            Assert.True(mAlien.Alien_connection("127.0.0.1", _port.ToString()));
            Assert.NotNull(mForm.Next());
            mAlien.Dispose();
            // Dispose alone also ends the polling.
            Assert.Null(mForm.Fresh(500));
        }
    }
}
