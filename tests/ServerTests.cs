/*
 * Drives the server started in this process with OA commands and checks the replies, which begin
 * with a status before the slash, such as 1/, N/ or 199/. The key and the station list are shared
 * by all tests, which xUnit runs one at a time within this class, so each test starts with Reset.
 * OA3 lists the stations as slash-separated entries: a header, then one semicolon-separated entry
 * per station.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Aladdin.HASP;
using Xunit;

namespace TormeZa.Tests
{
    // Commands sent over TCP to the server started in this process; the dongle is the stand-in, with a key attached by the test.
    public class ServerTests
    {
        private const string KeyId = "482913";
        /// <summary>
        /// Sixteen ASCII characters, the length that AttachSimulatedKey copies; with this memo a
        /// third address is refused with 199, and with TESTMEMO-AB00001 even the first OA1 gives
        /// 197.
        /// </summary>
        private const string Memo = "TESTMEMO-AB00002";
        private const string Second = "OA1R[127.0.0.2]";

        // Attaches a key holding this memo and removes every station.
        private static void Reset(string memo = Memo)
        {
            Hasp.AttachSimulatedKey(KeyId, memo);
            Server.Send("OA9");
        }

        private static string[] Stations()
        {
            return Server.Send("OA3").Split('/');
        }

        private static double Seconds(string station)
        {
            return double.Parse(station.Split(';')[3]);
        }

        // What a client holding the key does to the bytes of OA7 and OA8.
        private static byte[] Crypt(byte[] data, bool encrypt)
        {
            // A fresh Hasp logs into the attached key, so its shifts follow that key's id.
            Hasp key = new Hasp(HaspFeature.Default);
            key.Login("", "");
            Assert.Equal(HaspStatus.StatusOk, encrypt ? key.Encrypt(data) : key.Decrypt(data));
            return data;
        }

        private static string WriteMemo(string text)
        {
            byte[] bytes = Crypt(Encoding.ASCII.GetBytes(text), true);
            return Server.Send("OA8 " + string.Join(" ", bytes));
        }

        [Fact]
        public void DebugCommandAnswersOk()
        {
            Assert.Equal("1/", Server.Send("OAD"));
        }

        [Fact]
        public void CheckAnswersNoDriverWithoutKeyAndOkWithKey()
        {
            Hasp.AttachSimulatedKey(null, null);
            Assert.Equal("N/", Server.Send("OA0"));
            Reset();
            Assert.Equal("1/", Server.Send("OA0"));
        }

        [Fact]
        public void RegisterCountsStationsUpToTheLimit()
        {
            Reset();
            Assert.Equal("1/" + Memo, Server.Send("OA1"));
            Assert.Equal("1/" + Memo, Server.Send(Second));
            Assert.Equal("1;2", Stations()[0]);
            Assert.Equal("199/", Server.Send("OA1R[127.0.0.3]"));
            // A station that is already listed is accepted again even though the limit is reached.
            Assert.Equal("1/" + Memo, Server.Send("OA1"));

            Reset("TESTMEMO-AB00001");
            Assert.Equal("197/", Server.Send("OA1"));
            Reset();
        }

        [Fact]
        public void ReleaseDropsACopyThenTheStation()
        {
            Reset();
            Server.Send("OA1");
            Server.Send("OA1");
            // A second OA1 from the same address raises its copies to 2 instead of adding a
            // station.
            Assert.StartsWith("127.0.0.1;2;;", Stations()[1]);
            Assert.Equal("1/", Server.Send("OA2"));
            Assert.StartsWith("127.0.0.1;1;;", Stations()[1]);
            Server.Send("OA2");
            Assert.Equal(new[] { "1;0", "" }, Stations());
        }

        [Fact]
        public void ListShowsEachStationWithItsCopiesAndSeconds()
        {
            Reset();
            Server.Send("OA1");
            Server.Send(Second);
            string[] stations = Stations();
            Assert.Equal(4, stations.Length);
            Assert.Equal("1;2", stations[0]);
            Assert.StartsWith("127.0.0.1;1;;", stations[1]);
            Assert.StartsWith("127.0.0.1R[127.0.0.2];1;;", stations[2]);
            Assert.InRange(Seconds(stations[2]), 0, 5);
            Assert.Equal("", stations[3]);
        }

        [Fact]
        public void MemoIsRead()
        {
            Reset();
            Assert.Equal("1/" + Memo, Server.Send("OA4"));
        }

        [Fact]
        public void KeepAliveRenewsAStationOrRegistersItWithinTheLimit()
        {
            Reset();
            Server.Send("OA1");
            Thread.Sleep(1200);
            Assert.True(Seconds(Stations()[1]) >= 1.2);
            Assert.Equal("1/", Server.Send("OA5"));
            // OA5 from a listed station resets its seconds, here from at least 1.2 to below 1.
            Assert.True(Seconds(Stations()[1]) < 1);

            Assert.Equal("1/", Server.Send("OA5R[127.0.0.2]"));
            Assert.Equal("1;2", Stations()[0]);
            // OA5 from an unlisted address registers it, as OA1 does, until the limit refuses the
            // third station with 199.
            Assert.Equal("199/", Server.Send("OA5R[127.0.0.3]"));
        }

        [Fact]
        public void EncryptedMemoDecryptsToMemoAndKeyId()
        {
            Reset();
            string reply = Server.Send("OA7");
            Assert.StartsWith("1/ ", reply);
            // After "1/ " the reply is a list of decimal bytes separated by spaces.
            byte[] bytes = reply.Substring(3).Split(' ').Select(byte.Parse).ToArray();
            Assert.Equal(Memo + KeyId, Encoding.ASCII.GetString(Crypt(bytes, false)));
        }

        [Fact]
        public void MemoIsWrittenOnlyForThisKey()
        {
            Reset();
            Server.Send("OA1");
            Assert.Equal("1/", WriteMemo("NEWMEMO-ABC00001" + KeyId));
            Assert.Equal("1/NEWMEMO-ABC00001", Server.Send("OA4"));
            // Writing the memo also clears every station.
            Assert.Equal("1;0", Stations()[0]);

            // A key id other than this key's is refused with 108, and the memo stays as it was.
            Assert.StartsWith("108/", WriteMemo(Memo + "999999"));
            Assert.Equal("1/NEWMEMO-ABC00001", Server.Send("OA4"));
            Reset();
        }

        [Fact]
        public void ResetRemovesEveryStation()
        {
            Reset();
            Server.Send("OA1");
            Server.Send(Second);
            Server.Send("OA9");
            Assert.Equal("1;0", Stations()[0]);
        }

        [Fact]
        public void TimerDropsOnlyTheStationNotKeptAlive()
        {
            Reset();
            Server.Send("OA1");
            Server.Send(Second);
            Stopwatch watch = Stopwatch.StartNew();
            // Only the second station is renewed, once a second, until the count drops from two or
            // 35 seconds pass; the OA1 station is never renewed, so it must be the one dropped.
            while (Stations()[0] == "1;2" && watch.Elapsed.TotalSeconds < 35)
            {
                Assert.Equal("1/", Server.Send("OA5R[127.0.0.2]"));
                Thread.Sleep(1000);
            }
            string[] stations = Stations();
            Assert.Equal("1;1", stations[0]);
            Assert.StartsWith("127.0.0.1R[127.0.0.2];1;;", stations[1]);
        }
    }
}
