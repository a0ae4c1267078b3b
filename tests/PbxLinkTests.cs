using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using PBXCommunicator;
using StandInPbx;
using Xunit;
using ZuluStorage;
using Comm = PBXCommunicator.PBXCommunicator;

namespace Tests
{
    /// <summary>
    /// PBXCommunicator against a running stand-in PBX, as the tray program drives it.
    /// </summary>
    public class PbxLinkTests : IDisposable
    {
        readonly int _Port = Helpers.FreePort();
        readonly Pbx _Pbx;
        readonly Comm _Comm = new Comm();

        public PbxLinkTests()
        {
            _Pbx = new Pbx(Pbx.ParseArgs(new[] { "--port", _Port.ToString(), "--user", "alice", "--password", "secret", "--brand", "Acme",
                "--apps", "call,sms,fax", "--dids", "15550001,15550002", "--states", "available:Available,away:Away,dnd:Busy",
                "--name", "Alice A", "--email", "alice@example.com", "--phone", "100" }));
            Assert.True(_Pbx.Start());
        }

        public void Dispose()
        {
            _Comm.Stop();
            _Pbx.Stop();
        }

        void LogIn(string password = "secret")
        {
            _Comm.Start("ws://localhost:" + _Port, "alice", password, new StateStorage(Path.Combine(Helpers.TempFolder(), "state.json")));
        }

        [Fact]
        public void LogsInAndReadsConfig()
        {
            LogIn();
            Assert.True(Helpers.WaitFor(() => _Comm.CurrentPresenceState != null && _Comm.SmsIds != null && _Comm.PresenceStates.Count == 3));
            var cfg = Configuration.General.Get();
            Assert.Equal(PBXCommunicatorStatus.LoggedIn, _Comm.Status);
            Assert.Equal("Acme", cfg.Brand);
            Assert.True(cfg.EnabledCall && cfg.EnabledSms && cfg.EnabledFax);
            Assert.Equal(new[] { "Alice A", "alice@example.com", "100" }, new[] { cfg.MyName, cfg.MyEmail, cfg.MyPhone });
            Assert.Equal(new[] { "15550001", "15550002" }, _Comm.SmsIds);
            Assert.Equal("available", _Comm.CurrentPresenceState.Type);
        }
    }
}
