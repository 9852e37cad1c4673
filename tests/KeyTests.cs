using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRIROVEL;
using BRIROVEL.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIROVEL.Tests {
    /// <summary>
    /// Tests that use Serve dispose the listener in a using block, which stops it before the test
    /// ends.
    /// </summary>
    public class KeyTests {
        // A loopback URL on which nothing listens.
        static string ClosedUrl() {
            // Port 0 makes the OS pick a free port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // Stopping releases the port again, so requests sent to it fail to connect.
            l.Stop();
            return "http://127.0.0.1:" + port + "/keyserver";
        }
        // The key server's stand-in on a free loopback port; url is its key server URL.
        static HttpListener Serve(out string url) {
            url = ClosedUrl();
            return KeyServer.Start(url.Substring(0, url.LastIndexOf('/') + 1));
        }
        // Each test gets registry state of its own through a product name of its own.
        static string NewProduct() { return "P" + Guid.NewGuid().ToString("N"); }
        static iKey Init(string product, string version = "1.0", string url = null) {
            iKey k = new Key();
            // Leaving url null points the key at a closed port, so any server call fails to
            // connect.
            k._init(url ?? ClosedUrl(), product, "", version, false);
            return k;
        }

        [Fact]
        public void LocalSettingsAreSavedReadListedAndDeleted() {
            iKey k = Init(NewProduct());
            Assert.True(k._saveLocal("Colour", "red", false));
            // When the overwrite flag is false, a second save returns false and the first value
            // stays.
            Assert.False(k._saveLocal("Colour", "blue", false));
            Assert.Equal("red", k._getLocal("Colour"));
            Assert.True(k._saveLocal("Colour", "blue", true));
            Assert.Equal("blue", k._getLocal("Colour"));
            Assert.True(k._saveLocal("Runs", 3, false));
            Assert.False(k._saveLocal("Runs", 4, false));
            Assert.Equal(3, k._getLocalInt("Runs"));
            // Reading a string setting as an int gives 0, and reading an int setting as a string
            // gives null.
            Assert.Equal(0, k._getLocalInt("Colour"));
            Assert.Null(k._getLocal("Runs"));
            k._saveLocal("RegoID", "TST0001", true);
            k._saveLocal("Email", "a@b.example", true);
            k._saveLocal("Key", "00", true);
            k._saveLocal("Count", 1, true);
            // RegoID, Email, Key and Count were all saved, but only Colour and Runs are expected
            // in the listing. The names are sorted first because the listing's order isn't relied
            // on.
            Assert.Equal(new[] { "Colour", "Runs" }, k._getLocal().OrderBy(n => n).ToArray());
            Assert.True(k._deleteLocal("Colour"));
            Assert.Null(k._getLocal("Colour"));
            Assert.Equal(new[] { "Runs" }, k._getLocal());
        }

        [Fact]
        public void ManualActivationRefusesBadKeysAndKeepsRegoIDAndEmail() {
            iKey k = Init(NewProduct());
            // A key that isn't hex is refused as INVALID_PACKET, and nothing is stored under Key.
            Assert.Equal(ErrorCode.INVALID_PACKET, k._Activate("TST0001", "a@b.example", "NOT-HEX!"));
            Assert.Null(k._getLocal("Key"));
            // Sixty-four zeros pass as hex but fail the CRC check. The RegoID and Email are still
            // expected to be stored afterwards.
            Assert.Equal(ErrorCode.INVALID_REGOID, k._Activate("TST0001", "a@b.example", new string('0', 64)));
            Assert.Equal("PI Failed CRC Check", k._GetLastError());
            Assert.Null(k._getLocal("Key"));
            Assert.Equal("TST0001", k._getLocal("RegoID"));
            Assert.Equal("a@b.example", k._getLocal("Email"));
            k._saveLocal("Key", "00", true);
            // Once a Key is stored, any further manual activation is refused.
            Assert.Equal(ErrorCode.KEY_ALREADY_INSTALLED, k._Activate("TST0001", "a@b.example", "00"));
        }

        [Fact]
        public void KeyCheckWithNothingStoredFindsNoKey() {
            iKey k = Init(NewProduct());
            Assert.Equal(ErrorCode.NO_KEY_LOCATED, k._KeyCheck(null));
            Assert.Equal("No Key Located", k._GetLastError());
        }

        [Fact]
        public void KeyCheckCarriesRegoIDOverFromAnEarlierVersion() {
            string product = NewProduct(), url = ClosedUrl();
            iKey k = Init(product, "0.9", url);
            k._saveLocal("RegoID", "TST0009", true);
            k._saveLocal("Email", "a@b.example", true);
            // This is the same product under a newer version. The server check can't connect, yet
            // the RegoID and Email saved under 0.9 are still readable.
            k = Init(product, "1.0", url);
            Assert.Equal(ErrorCode.SERVER_CONNECTION_ISSUE, k._KeyCheck(null));
            Assert.Equal("TST0009", k._getLocal("RegoID"));
            Assert.Equal("a@b.example", k._getLocal("Email"));
        }

        [Fact]
        public void RegoIDRequestIsRefused() {
            string url;
            using (Serve(out url)) {
                iKey k = Init(NewProduct(), "1.0", url);
                Assert.Equal("", k._getRegoID("a@b.example", "A Name", "123", "1 Street"));
                // The RegoID and CRC in the refusal are empty because this request sends neither.
                Assert.Equal("Key server refuses newregoid for RegoID , CRC ", k._GetLastError());
            }
        }

        [Fact]
        public void MessagesAreRefusedEachAtOnce() {
            string url;
            using (Serve(out url)) {
                iKey k = Init(NewProduct(), "1.0", url);
                // Three rounds show that each message reaches the server and is refused
                // separately.
                for (int i = 0; i < 3; i++) {
                    Assert.Equal(ErrorCode.SERVER_REGOID_ERROR, k._sendMessage("hello", "a@b.example"));
                    Assert.Equal("Key server refuses message for RegoID , CRC ", k._GetLastError());
                }
            }
        }

        [Fact]
        public void ServerActivationIsRefusedOrFailsToConnect() {
            string url;
            iKey k;
            using (Serve(out url)) {
                k = Init(NewProduct(), "1.0", url);
                // A null key makes _Activate ask the server instead of checking a key locally.
                Assert.Equal(ErrorCode.SERVER_ACTIVATE_ERROR, k._Activate("TST0001", "a@b.example", null));
                Assert.Equal("Key server refuses activate for RegoID TST0001, CRC ", k._GetLastError());
            }
            // A new key without a url has nothing to connect to, which gives the connection error.
            k = Init(NewProduct());
            Assert.Equal(ErrorCode.SERVER_CONNECTION_ISSUE, k._Activate("TST0001", "a@b.example", null));
            Assert.Equal("Failed to connect to Key Server", k._GetLastError());
        }

        [Fact]
        public void DeactivationSendsTheStoredKeysCrc() {
            string url;
            using (Serve(out url)) {
                iKey k = Init(NewProduct(), "1.0", url);
                Assert.Equal(ErrorCode.NO_KEY_LOCATED, k._Deactivate());
                k._saveLocal("RegoID", "TST0001", true);
                k._saveLocal("Email", "a@b.example", true);
                k._saveLocal("Key", "0123456789ABCDEF", true);
                Assert.Equal(ErrorCode.NO_KEY_LOCATED, k._Deactivate());
                // The expected CRC, 89ABCDEF, is the stored key's final eight characters.
                // Deactivation still reports NO_KEY_LOCATED after the server refuses it.
                Assert.Equal("Key server refuses deactivate for RegoID TST0001, CRC 89ABCDEF", k._GetLastError());
            }
        }

        [Fact]
        public void ServerCheckIsRefused() {
            string url;
            using (Serve(out url)) {
                iKey k = Init(NewProduct(), "1.0", url);
                k._saveLocal("RegoID", "TST0001", true);
                k._saveLocal("Email", "a@b.example", true);
                // With a RegoID stored, a check goes to the server, and a refused check maps to
                // SERVER_ERROR.
                Assert.Equal(ErrorCode.SERVER_ERROR, k._KeyCheck(null));
                Assert.Equal("Key server refuses check for RegoID TST0001, CRC ", k._GetLastError());
            }
        }

        [Fact]
        public void FailedServerCheckIsFlaggedForTheNextCheck() {
            iKey k = Init(NewProduct());
            k._saveLocal("RegoID", "TST0001", true);
            k._saveLocal("Email", "a@b.example", true);
            Assert.Equal(ErrorCode.SERVER_CONNECTION_ISSUE, k._KeyCheck(null));
            // A check that can't connect leaves serverfailed set to 1.
            Assert.Equal(1, k._getLocalInt("serverfailed"));
            // The next check, still unable to connect, reports NO_KEY_LOCATED and resets the flag
            // to 0.
            Assert.Equal(ErrorCode.NO_KEY_LOCATED, k._KeyCheck(null));
            Assert.Equal(0, k._getLocalInt("serverfailed"));
        }

        [Fact]
        public void KeyStateWithoutAKey() {
            iKey k = Init(NewProduct());
            // The check runs first so the state-reading calls below see a checked key.
            k._KeyCheck(null);
            Assert.False(k._isTempKey());
            Assert.Equal(-1, k._tempDaysLeft());
            // Storing 1 under disable switches the mode to DISABLED_KEY until it is deleted.
            k._saveLocal("disable", 1, true);
            Assert.Equal(KeyType.DISABLED_KEY, k._GetMode());
            k._deleteLocal("disable");
            Assert.Equal(KeyType.NO_KEY, k._GetMode());
        }

        [Fact]
        public void CipherDecodesWhatItEncoded() {
            Assert.Equal("Passed Key Checks", Encrypt256.Test());
            Encrypt256 e = new Encrypt256("a pass");
            byte[] plain = { 0, 1, 0x7f, 0x80, 0xff };
            byte[] coded = e.encode(plain);
            Assert.NotEqual(plain, coded);
            // The test resets e between encoding and decoding, so both start from the same cipher
            // state.
            e.reset();
            Assert.Equal(plain, e.decode_byte(coded));
            // A character above 0xFF can't fit in one byte, so the string overload throws
            // OverflowException.
            Assert.Throws<OverflowException>(() => e.encode("\u0100"));
        }

        [Fact]
        public void CrcOfTheCheckString() {
            CRC crc = new CRC();
            crc.add(Encoding.ASCII.GetBytes("123456789"));
            // The CRC of the ASCII bytes "123456789" must equal this fixed value.
            Assert.Equal(0x0376E6E7u, crc.crc);
        }

        [Fact]
        public void KeyDatePacksAndReads() {
            // The date round-trips through its packed xvalue, and the assertions below read the
            // day, month and year back in each format.
            KeyDate d = new KeyDate(new KeyDate(5, 3, 20).xvalue);
            Assert.Equal(5, d.day);
            Assert.Equal(3, d.month);
            Assert.Equal(2026, d.year);
            Assert.Equal("5/3/2026", d.dmy);
            Assert.Equal("05/03/2026", d.ddmmyyyy);
            Assert.Equal("3/5/2026", d.mdy);
            Assert.Equal("03/05/2026", d.mmddyyyy);
            // Month 13 can't make a date, and the Exception it raises carries the message Invalid
            // Date.
            Exception ex = Assert.Throws<Exception>(() => new KeyDate(new KeyDate(5, 13, 20).xvalue));
            Assert.Equal("Invalid Date", ex.Message);
        }
    }
}
