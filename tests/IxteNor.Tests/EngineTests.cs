using System;
using IxteNor.Engine;
using Xunit;

namespace IxteNor.Tests
{
    public class MgmtProtocolTests
    {
        [Fact]
        public void ParsesStateLogAndReplyLines()
        {
            MgmtMessage state = MgmtProtocol.Parse(">STATE:1797,CONNECTED,SUCCESS,10.89.7.2,127.0.0.1,1194,,\r");
            Assert.Equal(MgmtKind.State, state.Kind);
            Assert.Equal("CONNECTED", state.State);
            Assert.Equal("SUCCESS", state.Detail);
            Assert.Equal("10.89.7.2", state.LocalIp);
            Assert.Equal("127.0.0.1", state.RemoteIp);
            Assert.False(state.Raw.EndsWith("\r"));

            MgmtMessage log = MgmtProtocol.Parse(">LOG:1797,W,TCP: connect to a,b failed");
            Assert.Equal("W", log.LogFlags);
            Assert.Equal("TCP: connect to a,b failed", log.LogText);

            Assert.Equal("SUCCESS: hold release succeeded", MgmtProtocol.Parse("SUCCESS: hold release succeeded").Text);
            Assert.Equal(MgmtKind.Unknown, MgmtProtocol.Parse("OpenVPN Management Interface").Kind);
            Assert.Equal(MgmtKind.Unknown, MgmtProtocol.Parse(null).Kind);
        }

        [Fact]
        public void ParsesPasswordQueriesAndFailures()
        {
            MgmtMessage both = MgmtProtocol.Parse(">PASSWORD:Need 'Auth' username/password");
            Assert.True(both.IsPasswordQuery && both.NeedUsername && both.NeedPassword);
            Assert.Equal("Auth", both.Realm);

            MgmtMessage key = MgmtProtocol.Parse(">PASSWORD:Need 'Private Key' password");
            Assert.Equal("Private Key", key.Realm);
            Assert.False(key.NeedUsername);
            Assert.True(key.NeedPassword);

            MgmtMessage failed = MgmtProtocol.Parse(">PASSWORD:Verification Failed: 'Auth'");
            Assert.True(failed.IsVerificationFailed);
            Assert.False(failed.IsPasswordQuery);
        }

        [Fact]
        public void EscapesBackslashesBeforeQuotes()
        {
            Assert.Equal("a\\\"b\\\\c", MgmtProtocol.Escape("a\"b\\c"));
            Assert.Equal("username \"Auth\" \"x\\\\y\"", MgmtProtocol.CmdUsername("Auth", "x\\y"));
            Assert.Equal("password \"Auth\" \"\"", MgmtProtocol.CmdPassword("Auth", null));
        }

        [Fact]
        public void ByteCountNeedsTwoNumbers()
        {
            long i, o;
            Assert.True(MgmtProtocol.ParseByteCount("12, 34,5", out i, out o));
            Assert.Equal(12, i);
            Assert.Equal(34, o);
            Assert.False(MgmtProtocol.ParseByteCount("12", out i, out o));
            Assert.False(MgmtProtocol.ParseByteCount("12,x", out i, out o));
            Assert.Equal(0, i);
        }
    }

    public class VpnArgumentsTests
    {
        [Theory]
        [InlineData("", "\"\"")]
        [InlineData(@"C:\a\b", @"C:\a\b")]
        [InlineData(@"C:\a b\", "\"C:\\a b\\\\\"")]
        [InlineData("a\"b", "\"a\\\"b\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        public void QuotesForCreateProcess(string raw, string quoted)
        {
            Assert.Equal(quoted, VpnArguments.Quote(raw));
        }

        [Fact]
        public void BuildAddsAdapterFlagsOnlyWhenGiven()
        {
            string plain = VpnArguments.Build(@"C:\p q\c.ovpn", "l.log", 4711, "pw", null);
            Assert.StartsWith("--config \"C:\\p q\\c.ovpn\" --log l.log --management 127.0.0.1 4711 pw --management-query-passwords --management-hold ", plain);
            Assert.DoesNotContain("--dev-node", plain);
            Assert.DoesNotContain("--windows-driver", plain);
            Assert.EndsWith("--verb 3", plain);

            string pinned = VpnArguments.Build("c", "l", 1, "pw", "tap-windows6", "ZENNODEX VPN");
            Assert.Contains("--dev-node \"ZENNODEX VPN\" --windows-driver tap-windows6 --verb 3", pinned);
        }

        [Fact]
        public void ManagementPasswordIsFreshHex()
        {
            string a = VpnArguments.NewManagementPassword(new Random(1));
            Assert.Matches("^[0-9a-f]{24}$", a);
            Assert.NotEqual(a, VpnArguments.NewManagementPassword(new Random(1)));
        }
    }

    public class OpenVpnErrorsTests
    {
        [Fact]
        public void EarlierRulesWinAndEvidenceIsTheNewestLine()
        {
            VpnFailure auth = OpenVpnErrors.Classify("AUTH: Received control message: AUTH_FAILED\r\nExiting due to fatal error\r\n");
            Assert.Equal(VpnFailureKind.WrongCredentials, auth.Kind);
            Assert.Equal("AUTH: Received control message: AUTH_FAILED", auth.Evidence);

            VpnFailure busy = OpenVpnErrors.Classify("All TAP-Windows adapters on this system are currently in use.\nExiting due to fatal error");
            Assert.Equal(VpnFailureKind.AdapterInUse, busy.Kind);

            VpnFailure dead = OpenVpnErrors.Classify("TCP: connect to [AF_INET]127.0.0.1:9 failed\nTCP: connect to [AF_INET]127.0.0.1:1194 failed\nok");
            Assert.Equal(VpnFailureKind.ServerUnreachable, dead.Kind);
            Assert.Equal("TCP: connect to [AF_INET]127.0.0.1:1194 failed", dead.Evidence);
        }

        [Fact]
        public void RequiredWordsMustAppear()
        {
            Assert.Equal(VpnFailureKind.None, OpenVpnErrors.Classify("write: Unknown error").Kind);
            Assert.Equal(VpnFailureKind.ServerUnreachable, OpenVpnErrors.Classify("connect: Unknown error").Kind);
            Assert.Equal(VpnFailureKind.AdapterFailed, OpenVpnErrors.Classify("adapter 'x' not found").Kind);
            Assert.Equal(VpnFailureKind.None, OpenVpnErrors.Classify("adapter 'x' ready").Kind);
            Assert.Equal(VpnFailureKind.None, OpenVpnErrors.Classify("").Kind);
        }

        [Fact]
        public void TellsCleanStopsAndSuccess()
        {
            Assert.True(OpenVpnErrors.IsCleanStop("SIGTERM[hard,] received, process exiting"));
            Assert.False(OpenVpnErrors.IsCleanStop("Exiting due to fatal error"));
            Assert.True(OpenVpnErrors.IsConnected("Initialization Sequence Completed"));
            Assert.Equal("", OpenVpnErrors.Environment(VpnFailureKind.Timeout, null).Evidence);
        }
    }
}
