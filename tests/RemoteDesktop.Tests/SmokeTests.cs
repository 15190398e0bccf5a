namespace RemoteDesktop.Tests;
public class SmokeTests { [Fact] public void Runs() => Assert.True(RemoteDesktop.Shared.Protocol.ControlMessage.TryParse("{\"t\":\"hb\"}") is not null); }
